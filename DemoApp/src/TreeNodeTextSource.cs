using System;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// Tree node for one text source. Its Name is the key the data store node finds it by.
  /// </summary>
  public class TreeNodeTextSource : TreeNode
  {
    //----------------------------------------------------------------------------
    public TreeNodeTextSource(ITextSource textSource)
    {
      m_textSource = textSource;
      m_textSource.InfoChanged += TextSourceInfoChangeHandler_;

      m_contextMenu = new ContextMenuStrip();
      ContextMenuStrip = m_contextMenu;

      m_infoItem = new ToolStripMenuItem("Info");
      m_infoItem.Click += OnInfoItemClick_;
      m_contextMenu.Items.Add(m_infoItem);

      UpdateInfo_();
    }

    //----------------------------------------------------------------------------
    public static String ExtractNodeName(ITextSource textSource)
    {
      return "TextSource" + textSource.TextSourceId;
    }

    //----------------------------------------------------------------------------
    public String TextSourceId
    {
      get { return m_textSource.TextSourceId; }
    }

    //----------------------------------------------------------------------------
    private void TextSourceInfoChangeHandler_()
    {
      UpdateInfo_();
      if (null != TreeView)
        TreeView.Refresh();
    }

    //----------------------------------------------------------------------------
    private void UpdateInfo_()
    {
      Name = ExtractNodeName(m_textSource);
      Text = m_textSource.Name;
    }

    //----------------------------------------------------------------------------
    private void OnInfoItemClick_(Object sender, EventArgs e)
    {
      TextSourceInfoForm form = new TextSourceInfoForm(m_textSource);
      form.Show();
    }

    //----------------------------------------------------------------------------
    private ITextSource m_textSource;

    private ContextMenuStrip m_contextMenu;
    private ToolStripMenuItem m_infoItem;
  }
}
