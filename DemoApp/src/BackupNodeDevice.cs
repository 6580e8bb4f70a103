/*
 * A tree node for one device whose child nodes are that device's camera entities. The constructor
 * subscribes to the device's change events, sets the node key and text, and adds a child for each
 * camera already present. Later events rename the node or add newly reported cameras.
 */
using System;

using AvigilonDotNet;
using System.Windows.Forms;


namespace DemoApp
{
    class BackupNodeDevice  : TreeNode
    {   
        public IDevice Device 
        {
            get { return m_device; }
        }

        public BackupNodeDevice(IDevice device)
            : base() 
        {
            m_device = device;
            m_device.InfoChanged += new AvigilonDotNet.VoidHandler(DeviceInfoChanged_);
            m_device.EntityListAdd += new AvigilonDotNet.UuidHandler(EntityListAdd_);
            // The key is what Nodes.Find matches on, which the backup form uses to avoid adding
            // the same device twice.
            Name = m_device.DeviceId;
            UpdateInfo_();
            AddAllEntities_();
        }

        void DeviceInfoChanged_()
        {
            UpdateInfo_();
            TreeView.Refresh();
        }

        void UpdateInfo_()
        {
            Text = Device.Name;
        }

        void EntityListAdd_(string deviceId)
        {
            IEntity entity = m_device.GetEntityById(deviceId);
            // The search covers direct children only, and entity nodes are keyed by their
            // DeviceId, so a camera already listed is not added again.
            if (entity != null && Nodes.Find(deviceId, false).Length == 0)
            {
                // Only cameras get nodes; entities of any other type are ignored here and in
                // AddAllEntities_.
                if (entity.Type == EntityType.Camera)
                {
                    BackupNodeEntity node = new BackupNodeEntity(entity);
                    Nodes.Add(node);
                    // Repaints the tree so a camera added after construction shows up at once.
                    TreeView.Refresh();
                }
            }
        }

        void AddAllEntities_()
        {
            foreach (IEntity entity in m_device.Entities)
            {
                if (entity.Type == EntityType.Camera)
                {
                    BackupNodeEntity node = new BackupNodeEntity(entity);
                    Nodes.Add(node);
                }
            }
        }

        IDevice m_device;
    }
}
