/*
 * Base tree node for any data store, which lists the store's devices, text sources and bookmarks
 * as child nodes. The constructor subscribes to the store's add and remove events, builds a
 * context menu with Query and Copy Uuid, then creates child nodes for the items the store already
 * holds. Later add events create a node only when no direct child with the same Name key exists,
 * and remove events delete the first child of the exact type whose id matches. Entity requests
 * from device nodes travel up through this node's DisplayEntity, ExportEntity and ImageQueryEntity
 * events. Derived classes add their own menu items through the protected fields and set their
 * visibility in the UpdatePopupMenu_ override.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{

  public abstract class TreeNodeDataStore : TreeNode
  {
    //----------------------------------------------------------------------------
    public TreeNodeDataStore(IDataStore dataStore)
    {
      m_dataStore = dataStore;

      m_dataStore.DeviceListAdd += DataStoreDeviceListAddHandler_;
      m_dataStore.TextSourceAdd += DataStoreTextSourceListAddAddHandler_;
      m_dataStore.TextSourceRemove += DataStoreTextSourceListAddRemoveHandler_;
      m_dataStore.BookmarkAdd += DateStoreBookmarkAddHandler_;
      m_dataStore.BookmarkRemove += DataStoreBookmarkRemoveHandler_;

      // Setup a right click popup menu for all datastores
      m_dataStoreContextMenu = new ContextMenuStrip();
      // The delegate is bound to the virtual method, so a derived class's override, such as the
      // archive's, is the one that runs on Opening.
      m_dataStoreContextMenu.Opening += UpdatePopupMenu_;
      ContextMenuStrip = m_dataStoreContextMenu;

      m_queryItem = new ToolStripMenuItem("Query");
      m_queryItem.Click += OnQueryItemClick_;
      m_dataStoreContextMenu.Items.Add(m_queryItem);

      m_copyUuidItem = new ToolStripMenuItem("Copy Uuid");
      m_copyUuidItem.Click += OnCopyUuidItemClick_;
      m_dataStoreContextMenu.Items.Add(m_copyUuidItem);

      // These initial fills skip the duplicate check and the refresh, because the node is still
      // new and has no TreeView.
      AddAllDevices_();
      AddAllTextSources_();
      AddAllBookmarks_();
    }

    //----------------------------------------------------------------------------
    public event EntityHandler DisplayEntity;
    public event EntityHandler ExportEntity;
    public event EntityHandler ImageQueryEntity;

    //----------------------------------------------------------------------------
    private void DataStoreDeviceListAddHandler_(String deviceId)
    {
      // Looks the id up again in the store, and ignores ids that return no device.
      IDevice device = m_dataStore.GetDeviceById(deviceId);
      if (null != device)
      {
        // only add the node if it isn't already there
        if (0 == Nodes.Find(TreeNodeDevice.ExtractNodeName(device), false).Length)
        {
          TreeNodeDevice deviceNode = new TreeNodeDevice(device);
          deviceNode.DisplayEntity += OnDisplayEntity_;
          deviceNode.ExportEntity += OnExportEntity_;
          deviceNode.ImageQueryEntity += OnImageQueryEntity_;

          Nodes.Add(deviceNode);
          // TreeView is null until this node has been added to a tree, so refresh only when it has
          // been.
          if (null != TreeView)
            TreeView.Refresh();
        }
      }
    }

    //----------------------------------------------------------------------------
    private void AddAllDevices_()
    {
      foreach (IDevice device in m_dataStore.Devices)
      {
        TreeNodeDevice deviceNode = new TreeNodeDevice(device);
        deviceNode.DisplayEntity += OnDisplayEntity_;
        deviceNode.ExportEntity += OnExportEntity_;
        deviceNode.ImageQueryEntity += OnImageQueryEntity_;

        Nodes.Add(deviceNode);
      }
    }

    //----------------------------------------------------------------------------
    private void DataStoreTextSourceListAddAddHandler_(String textSourceId)
    {
      ITextSource textSource = m_dataStore.GetTextSourceById(textSourceId);
      if (null != textSource
          && 0 == Nodes.Find(TreeNodeTextSource.ExtractNodeName(textSource), false).Length)
      {
        TreeNodeTextSource textSourceNode = new TreeNodeTextSource(textSource);
        Nodes.Add(textSourceNode);
        if (null != TreeView)
          TreeView.Refresh();
      }
    }

    //----------------------------------------------------------------------------
    private void DataStoreTextSourceListAddRemoveHandler_(String textSourceId)
    {
      // Only nodes whose type is exactly TreeNodeTextSource are compared, and an id with no match
      // leaves the children unchanged.
      for (int i=0; i < Nodes.Count; ++i)
      {
        if (Nodes[i].GetType() == typeof(TreeNodeTextSource))
          if (((TreeNodeTextSource)Nodes[i]).TextSourceId == textSourceId)
          {
            // Returning right after RemoveAt removes only the first match and keeps the loop index
            // from being used on the shifted list.
            Nodes.RemoveAt(i);
            return;
          }
      }
    }

    //----------------------------------------------------------------------------
    private void DateStoreBookmarkAddHandler_(String bookmarkId)
    {
      IBookmark bookmark = m_dataStore.GetBookmarkById(bookmarkId);
      if (null != bookmark
          && 0 == Nodes.Find(TreeNodeBookmark.ExtractNodeName(bookmark), false).Length)
      {
        TreeNodeBookmark bookmarkNode = new TreeNodeBookmark(bookmark);
        Nodes.Add(bookmarkNode);
        if (null != TreeView)
          TreeView.Refresh();
      }
    }

    //----------------------------------------------------------------------------
    public void DataStoreBookmarkRemoveHandler_(String bookmarkId)
    {
      // Same scan as for text sources: exact type TreeNodeBookmark, first match removed, and no
      // change when nothing matches.
      for (int i = 0; i < Nodes.Count; ++i)
      {
        if (Nodes[i].GetType() == typeof(TreeNodeBookmark))
          if (((TreeNodeBookmark)Nodes[i]).BookmarkId == bookmarkId)
          {
            Nodes.RemoveAt(i);
            return;
          }
      }
    }

    //----------------------------------------------------------------------------
    private void AddAllTextSources_()
    {
      foreach (ITextSource textSource in m_dataStore.TextSources)
      {
        TreeNodeTextSource textSourceNode = new TreeNodeTextSource(textSource);
        Nodes.Add(textSourceNode);
      }
    }

    //----------------------------------------------------------------------------
    private void AddAllBookmarks_()
    {
      foreach (IBookmark bookmark in m_dataStore.Bookmarks)
      {
        TreeNodeBookmark bookmarkNode = new TreeNodeBookmark(bookmark);
        Nodes.Add(bookmarkNode);
      }
    }

    //----------------------------------------------------------------------------
    protected virtual void UpdatePopupMenu_(Object sender,
                                            CancelEventArgs e)
    {

    }

    //----------------------------------------------------------------------------
    private void OnQueryItemClick_(Object sender, EventArgs e)
    {
      // Each click opens a new non-modal query form for this store.
      QueryForm form = new QueryForm(m_dataStore);
      form.Show();
    }

    //----------------------------------------------------------------------------
    private void OnCopyUuidItemClick_(Object sender, EventArgs e)
    {
      // Copy the selected datastore uuid to the clipboard
      if (null != m_dataStore.DataStoreUuid)
        Clipboard.SetText(m_dataStore.DataStoreUuid.ToString());
    }


    //----------------------------------------------------------------------------
    private void OnDisplayEntity_(Object sender, IEntity entity)
    {
      // Each relay passes the original sender and entity on unchanged, so handlers see the entity
      // node that raised the request.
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
    protected IDataStore m_dataStore;

    /// <summary>
    /// Protected so that derived nodes can add items to the same menu and show or hide the base
    /// items.
    /// </summary>
    protected ContextMenuStrip m_dataStoreContextMenu;
    protected ToolStripMenuItem m_queryItem;
    protected ToolStripMenuItem m_copyUuidItem;
  }
}
