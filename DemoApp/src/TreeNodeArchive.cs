/*
 * Shows one file archive as a node in the tree, adding archive-specific menu items and labels to
 * the menus and child nodes that TreeNodeDataStore provides. The base constructor runs first, so
 * it subscribes to the store's events, adds the Query and Copy Uuid items and creates child nodes
 * before this constructor adds Close and Info. The archive's InfoChanged event keeps the node's
 * text, key and tooltip current through UpdateInfo_. UpdatePopupMenu_ sets which menu items are
 * visible each time the menu opens.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  public class TreeNodeArchive : TreeNodeDataStore
  {
    //----------------------------------------------------------------------------
    public TreeNodeArchive(IFileArchive archive)
      : base(archive)
    {
      // Holds the same object as the base class's m_dataStore, typed as IFileArchive for the
      // archive-only members.
      m_archive = archive;

      m_archive.InfoChanged += ArchiveInfoChangeHandler_;

      // Archive node specific popup menu items
      m_closeItem = new ToolStripMenuItem("Close");
      m_closeItem.Click += OnCloseItemClick_;
      m_dataStoreContextMenu.Items.Add(m_closeItem);

      m_infoItem = new ToolStripMenuItem("Info");
      m_infoItem.Click += OnInfoItemClick_;
      m_dataStoreContextMenu.Items.Add(m_infoItem);

      // Sets the label and the Name key now, so a parent can look the node up with Nodes.Find
      // before InfoChanged ever fires.
      UpdateInfo_();
    }

    //----------------------------------------------------------------------------
    public static String ExtractNodeName(IFileArchive archive)
    {
      // Builds the lookup key from the class and the uuid; for example, a class that prints as "A"
      // with uuid "u1" gives "A u1".
      return archive.Class.ToString() + " " + archive.DataStoreUuid;
    }

    //----------------------------------------------------------------------------
    private void ArchiveInfoChangeHandler_()
    {
      UpdateInfo_();
      if (null != TreeView)
        TreeView.Refresh();
    }

    //----------------------------------------------------------------------------
    private void UpdateInfo_()
    {
      // An invalid archive only gets the text "Invalid", and its Name and ToolTipText keep their
      // earlier values.
      if (m_archive.Valid)
      {
        Text = m_archive.Class.ToString();
        // An open archive reads like "A [path]" and a closed one "A [closed]".
        if (m_archive.IsOpen)
          Text += " [" + m_archive.FileArchivePath + "]";
        else
          Text += " [closed]";

        Name = ExtractNodeName(m_archive);
        if (null != m_archive.DataStoreUuid)
          ToolTipText = m_archive.DataStoreUuid.ToString();
        else
          ToolTipText = "";
      }
      else
      {
        Text = "Invalid";
      }
    }

    //----------------------------------------------------------------------------
    protected override void UpdatePopupMenu_(Object sender,
                                             CancelEventArgs e)
    {
      // Runs on every menu Opening, so Query and Close appear only while the archive is open,
      // while Copy Uuid and Info are always shown.
      m_queryItem.Visible = m_archive.IsOpen;
      m_copyUuidItem.Visible = true;
      m_closeItem.Visible = m_archive.IsOpen;
      m_infoItem.Visible = true;
    }

    //----------------------------------------------------------------------------
    private void OnCloseItemClick_(Object sender, EventArgs e)
    {
      AvgError error = m_archive.Close();
      // A failed close only shows a message box, and the node text is not changed here.
      if (ErrorHelper.IsError(error))
        MessageBox.Show("Failed to close: " + error.ToString());
    }

    //----------------------------------------------------------------------------
    private void OnInfoItemClick_(Object sender, EventArgs e)
    {
      // Each click opens a new non-modal form, so several info windows can be open at once.
      ArchiveInfoForm form = new ArchiveInfoForm(m_archive);
      form.Show();
    }

    //----------------------------------------------------------------------------
    private IFileArchive m_archive;

    private ToolStripMenuItem m_closeItem;
    private ToolStripMenuItem m_infoItem;
  }
}
