/*
 * A leaf tree node for one entity whose text follows the entity's name through its InfoChanged
 * event; the node key is the entity's DeviceId, which the backup form collects from checked nodes.
 */
using AvigilonDotNet;
using System.Windows.Forms;

namespace DemoApp
{
    class BackupNodeEntity  : TreeNode
    {
        public BackupNodeEntity(IEntity entity)
            : base() 
        {
            m_entity = entity;
            m_entity.InfoChanged += new AvigilonDotNet.VoidHandler(EntityInfoChange_);
            Name = entity.DeviceId;
            UpdateInfo();
        }
        void EntityInfoChange_()
        {
            UpdateInfo();
            TreeView.Refresh();
        }
        void UpdateInfo()
        {
            Text = m_entity.Name;
        }
        IEntity m_entity;
    }
}
