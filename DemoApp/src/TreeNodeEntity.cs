using System;
using System.ComponentModel;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// Tree node for one entity. Display and Image Query are raised up the tree for the main window to
  /// handle; Info opens the entity's info window.
  /// </summary>
  public class TreeNodeEntity : TreeNode
  {
    //----------------------------------------------------------------------------
    public TreeNodeEntity(IEntity entity)
    {
      m_entity = entity;
      m_entity.InfoChanged += EntityInfoChangeHandler_;

      // Setup a right click popup menu for all entities
      m_entityContextMenu = new ContextMenuStrip();
      m_entityContextMenu.Opening += new CancelEventHandler(UpdatePopupMenu_);
      ContextMenuStrip = m_entityContextMenu;

      m_displayItem = new ToolStripMenuItem("Display");
      m_displayItem.Click += new EventHandler(OnDisplayItemClick_);
      m_entityContextMenu.Items.Add(m_displayItem);

      m_imageQueryItem = new ToolStripMenuItem("Image Query");
      m_imageQueryItem.Click += new EventHandler(OnImageQueryItemClick_);
      m_entityContextMenu.Items.Add(m_imageQueryItem);

      m_infoItem = new ToolStripMenuItem("Info");
      m_infoItem.Click += new EventHandler(OnInfoItemClick_);
      m_entityContextMenu.Items.Add(m_infoItem);

      UpdateInfo_();
    }

    //----------------------------------------------------------------------------
    public static String ExtractNodeName(IEntity entity)
    {
      // Name key, e.g. an entity id of 5 gives "Entity5".
      return "Entity" + entity.DeviceId;
    }

    //----------------------------------------------------------------------------
    public event EntityHandler DisplayEntity;
    public event EntityHandler ExportEntity;
    public event EntityHandler ImageQueryEntity;

    //----------------------------------------------------------------------------
    private void EntityInfoChangeHandler_()
    {
      UpdateInfo_();
      if (null != TreeView)
        TreeView.Refresh();
    }

    //----------------------------------------------------------------------------
    private void UpdateInfo_()
    {
      Name = ExtractNodeName(m_entity);
      Text = m_entity.Name + " (" + m_entity.Type.ToString() + ")";
    }

    //----------------------------------------------------------------------------
    private void UpdatePopupMenu_(Object sender,
                                  CancelEventArgs e)
    {
      // Only cameras have a stream to display or an image to query.
      m_displayItem.Visible = m_entity.Type == EntityType.Camera;
      m_imageQueryItem.Visible = m_entity.Type == EntityType.Camera;
    }

    //----------------------------------------------------------------------------
    private void OnDisplayItemClick_(Object sender, EventArgs e)
    {
      if (DisplayEntity != null)
        DisplayEntity(this, m_entity);
    }

    //----------------------------------------------------------------------------
    private void OnImageQueryItemClick_(Object sender, EventArgs e)
    {
      if (ImageQueryEntity != null)
        ImageQueryEntity(this, m_entity);
    }

    //----------------------------------------------------------------------------
    private void OnInfoItemClick_(Object sender, EventArgs e)
    {
      EntityInfoForm form = new EntityInfoForm(m_entity);
      form.Show();
    }

    //----------------------------------------------------------------------------
    private IEntity m_entity;

    private ContextMenuStrip m_entityContextMenu;
    private ToolStripMenuItem m_displayItem;
    private ToolStripMenuItem m_imageQueryItem;
    private ToolStripMenuItem m_infoItem;
  }
}
