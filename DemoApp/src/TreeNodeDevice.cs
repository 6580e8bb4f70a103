/*
 * Shows one device as a tree node, with a child node for each of its entities and an Info context
 * menu. The constructor subscribes to the device's InfoChanged and EntityListAdd events, sets the
 * label and lookup key, then adds nodes for the entities it already has. Later entity-add events
 * create a node only when no direct child has that entity's key, and a node that is already in a
 * tree is refreshed. Display, export and image-query requests from entity nodes are re-raised
 * through this node's own events, which the parent data-store node relays further up.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  public class TreeNodeDevice : TreeNode
  {
    //----------------------------------------------------------------------------
    public TreeNodeDevice(IDevice device)
    {
      m_device = device;

      m_device.InfoChanged += DeviceInfoChangeHandler_;
      m_device.EntityListAdd += DeviceEntityListAddHandler_;

      // Setup a right click popup menu for all devices
      m_deviceContextMenu = new ContextMenuStrip();
      m_deviceContextMenu.Opening += new CancelEventHandler(UpdatePopupMenu_);
      ContextMenuStrip = m_deviceContextMenu;

      m_infoItem = new ToolStripMenuItem("Info");
      m_infoItem.Click += new EventHandler(OnInfoItemClick_);
      m_deviceContextMenu.Items.Add(m_infoItem);

      // UpdateInfo runs before the node is returned, so the Name key exists when the parent
      // data-store node checks it with Nodes.Find.
      UpdateInfo();
      AddAllEntities();
    }

    //----------------------------------------------------------------------------
    public static String ExtractNodeName(IDevice device)
    {
      // The key has no separator, so a DeviceId that prints as "7" gives "Device7".
      return "Device" + device.DeviceId.ToString();
    }

    //----------------------------------------------------------------------------
    private void DeviceInfoChangeHandler_()
    {
      UpdateInfo();
      if (null != TreeView)
        TreeView.Refresh();
    }

    //----------------------------------------------------------------------------
    private void DeviceEntityListAddHandler_(String entityId)
    {
      // Ids the device no longer resolves are ignored.
      IEntity entity = m_device.GetEntityById(entityId);
      if (null != entity)
      {
        // Finding an existing direct child with the same Name makes a repeated add event for one
        // entity do nothing.
        if (0 == Nodes.Find(TreeNodeEntity.ExtractNodeName(entity), false).Length)
        {
          TreeNodeEntity entityNode = new TreeNodeEntity(entity);
          // The relay handlers are wired up the same way here as in AddAllEntities, so entities
          // added later forward their requests just like those present at construction.
          entityNode.DisplayEntity += OnDisplayEntity_;
          entityNode.ExportEntity += OnExportEntity_;
          entityNode.ImageQueryEntity += OnImageQueryEntity_;

          Nodes.Add(entityNode);
          if (null != TreeView)
            TreeView.Refresh();
        }
      }
    }

    //----------------------------------------------------------------------------
    public event EntityHandler DisplayEntity;
    public event EntityHandler ExportEntity;
    public event EntityHandler ImageQueryEntity;

    //----------------------------------------------------------------------------
    private void UpdateInfo()
    {
      // The Name key is set even for an invalid device, so duplicate checks by the parent still
      // work while the text is "Invalid".
      Name = ExtractNodeName(m_device);
      if (m_device.Valid)
      {
        // A valid, connected device reads like "Cam Connected", and a disconnected one shows only
        // its name.
        Text = m_device.Name;
        if (m_device.Connected)
          Text += " Connected";
      }
      else
      {
        Text = "Invalid";
      }
    }

    //----------------------------------------------------------------------------
    private void AddAllEntities()
    {
      // No duplicate check or refresh is needed here, because the node is new and has no children
      // and no TreeView yet.
      foreach (IEntity entity in m_device.Entities)
      {
        TreeNodeEntity entityNode = new TreeNodeEntity(entity);
        entityNode.DisplayEntity += OnDisplayEntity_;
        entityNode.ExportEntity += OnExportEntity_;
        entityNode.ImageQueryEntity += OnImageQueryEntity_;

        Nodes.Add(entityNode);
      }
    }

    //----------------------------------------------------------------------------
    private void OnDisplayEntity_(Object sender, IEntity entity)
    {
      // Passes the original sender through, so the top-level handler receives the entity node that
      // raised the request and not this device node.
      DisplayEntity(sender, entity);
    }

    //----------------------------------------------------------------------------
    private void OnExportEntity_(Object sender, IEntity entity)
    {
      ExportEntity(sender, entity);
    }

    //----------------------------------------------------------------------------
    private void OnImageQueryEntity_(Object sender, IEntity entity)
    {
      ImageQueryEntity(sender, entity);
    }

    //----------------------------------------------------------------------------
    private void UpdatePopupMenu_(Object sender,
                                  CancelEventArgs e)
    {

    }

    //----------------------------------------------------------------------------
    private void OnInfoItemClick_(Object sender, EventArgs e)
    {
      // Each click opens a new non-modal info form for this device.
      DeviceInfoForm form = new DeviceInfoForm(m_device);
      form.Show();
    }

    //----------------------------------------------------------------------------
    private IDevice m_device;

    private ContextMenuStrip m_deviceContextMenu;
    private ToolStripMenuItem m_infoItem;
  }
}
