using System;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// Tree node for one bookmark. Its Name is the key the data store node finds it by.
  /// </summary>
  public class TreeNodeBookmark : TreeNode
  {
    //----------------------------------------------------------------------------
    public TreeNodeBookmark(IBookmark bookmark)
    {
      m_bookmark = bookmark;
      m_bookmark.InfoChanged += BookmarkInfoChangeHandler_;

      m_contextMenu = new ContextMenuStrip();
      ContextMenuStrip = m_contextMenu;

      m_infoItem = new ToolStripMenuItem("Info");
      m_infoItem.Click += OnInfoItemClick_;
      m_contextMenu.Items.Add(m_infoItem);

      UpdateInfo_();
    }

    //----------------------------------------------------------------------------
    public static String ExtractNodeName(IBookmark bookmark)
    {
      return "Bookmark" + bookmark.BookmarkId;
    }

    //----------------------------------------------------------------------------
    public String BookmarkId
    {
      get { return m_bookmark.BookmarkId; }
    }

    //----------------------------------------------------------------------------
    private void BookmarkInfoChangeHandler_()
    {
      UpdateInfo_();
      if (null != TreeView)
        TreeView.Refresh();
    }

    //----------------------------------------------------------------------------
    private void UpdateInfo_()
    {
      Name = ExtractNodeName(m_bookmark);
      Text = m_bookmark.BookmarkName;
    }

    //----------------------------------------------------------------------------
    private void OnInfoItemClick_(Object sender, EventArgs e)
    {
      BookmarkInfoForm form = new BookmarkInfoForm(m_bookmark);
      form.Show();
    }

    //----------------------------------------------------------------------------
    private IBookmark m_bookmark;

    private ContextMenuStrip m_contextMenu;
    private ToolStripMenuItem m_infoItem;
  }
}
