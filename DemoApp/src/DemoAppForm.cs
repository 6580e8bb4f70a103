using System;
using System.Drawing;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// Main window opened by the init form: the site tree of NVRs and file archives on the left, and
  /// the streams of displayed entities on the right. The tree nodes raise entity requests up to
  /// this form.
  /// </summary>
  public class DemoAppForm : Form
  {
    public DemoAppForm( IAvigilonControlCenter acc, bool uniqueInstance )
    {
      m_acc = acc;
      m_uniqueInstance = uniqueInstance;

      Text = uniqueInstance ? "ACC Demo App (unique instance)" : "ACC Demo App (shared instance)";
      Size = new Size( 1000, 700 );

      m_menu = new MenuStrip();
      ToolStripMenuItem queryMenu = new ToolStripMenuItem( "Query" );
      m_continueQueryItem = new ToolStripMenuItem( "Continue Serialized Query" );
      m_continueQueryItem.Click += new EventHandler( OnContinueQueryItemClick_ );
      queryMenu.DropDownItems.Add( m_continueQueryItem );
      m_menu.Items.Add( queryMenu );

      m_streamPanel = new FlowLayoutPanel();
      m_streamPanel.Dock = DockStyle.Fill;
      m_streamPanel.AutoScroll = true;
      Controls.Add( m_streamPanel );

      m_siteTree = new TreeView();
      m_siteTree.Dock = DockStyle.Left;
      m_siteTree.Width = 320;
      m_siteTree.ShowNodeToolTips = true;
      Controls.Add( m_siteTree );

      Controls.Add( m_menu );
      MainMenuStrip = m_menu;

      foreach ( INvr nvr in m_acc.Nvrs )
      {
        AddDataStoreNode_( new TreeNodeNvr( nvr ) );
      }
      foreach ( IFileArchive archive in m_acc.FileArchives )
      {
        AddDataStoreNode_( new TreeNodeArchive( archive ) );
      }
      m_siteTree.ExpandAll();
    }

    private void AddDataStoreNode_( TreeNodeDataStore node )
    {
      node.DisplayEntity += new EntityHandler( OnDisplayEntity_ );
      node.ImageQueryEntity += new EntityHandler( OnImageQueryEntity_ );
      m_siteTree.Nodes.Add( node );
    }

    /// <summary>
    /// Shows the entity's live stream in a new panel with its toolbar; the panel's Close button
    /// removes it and releases the stream.
    /// </summary>
    private void OnDisplayEntity_( Object sender, IEntity entity )
    {
      IStreamGroup group = m_acc.CreateStreamGroup( PlaybackMode.Live );
      IStreamWindow window;
      AvgError error = m_acc.CreateStreamWindow( entity, group, out window );
      if ( ErrorHelper.IsError( error ) )
      {
        group.Dispose();
        MessageBox.Show( "Failed to display " + entity.Name + ": " + error.ToString() );
        return;
      }

      ImagePanelAndToolbar panel = new ImagePanelAndToolbar();
      panel.Size = new Size( 340, 230 );
      panel.Stream = window;
      // The panel is removed after the toolbar's click handler has finished with it.
      panel.ImagePanelClose += () => BeginInvoke( new MethodInvoker( () =>
      {
        m_streamPanel.Controls.Remove( panel );
        panel.Dispose();
        window.Dispose();
        group.Dispose();
      } ) );
      m_streamPanel.Controls.Add( panel );
      group.Play();
    }

    /// <summary>
    /// Takes one raw frame of the entity and shows it in an image display form.
    /// </summary>
    private void OnImageQueryEntity_( Object sender, IEntity entity )
    {
      IStreamGroup group = m_acc.CreateStreamGroup( PlaybackMode.Live );
      IStreamCallback callback;
      AvgError error = m_acc.CreateStreamCallback( entity, group, MediaCoding.Raw, out callback );
      if ( ErrorHelper.IsError( error ) )
      {
        group.Dispose();
        MessageBox.Show( "Failed to query an image of " + entity.Name + ": " + error.ToString() );
        return;
      }

      callback.Enable = true;
      group.Play();
      IFrame frame = callback.GetFrame( TimeSpan.FromSeconds( 5 ) );
      callback.Dispose();
      group.Dispose();

      if ( frame == null )
      {
        MessageBox.Show( "No image received from " + entity.Name );
        return;
      }
      ImageDisplayForm form = new ImageDisplayForm( frame );
      form.Show( this );
    }

    /// <summary>
    /// Rebuilds a query from the string that the query form's Serialize put on the clipboard.
    /// </summary>
    private void OnContinueQueryItemClick_( Object sender, EventArgs e )
    {
      IQueryContinuable query;
      AvgError error = m_acc.DeserializeQuery( Clipboard.GetText(), out query );
      if ( ErrorHelper.IsError( error ) )
      {
        MessageBox.Show( "Failed to continue query: " + error.ToString() );
        return;
      }
      QueryForm form = new QueryForm( query );
      form.Show();
    }

    /// <summary>
    /// A unique instance belongs to this form alone, so it is disposed here; the shared one stays
    /// with the init form.
    /// </summary>
    protected override void OnFormClosed( FormClosedEventArgs e )
    {
      base.OnFormClosed( e );
      if ( m_uniqueInstance )
      {
        m_acc.Dispose();
      }
    }

    private IAvigilonControlCenter m_acc;
    private bool m_uniqueInstance;
    private MenuStrip m_menu;
    private ToolStripMenuItem m_continueQueryItem;
    private TreeView m_siteTree;
    private FlowLayoutPanel m_streamPanel;
  }
}
