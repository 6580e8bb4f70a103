/*
 * Hosts an image panel under a toolbar that picks the panel's mouse mode and switches the stream's
 * audio and microphone. ImagePanelToolbar keeps the current mode in m_currentOperation and shows
 * it as the one checked mode button. It raises ImagePanelMouseActionChanged when the mode changes
 * and ImagePanelClose when Close is clicked. ImagePanelAndToolbar turns a mode change into the
 * panel's DefaultMouseAction, passes close and mouse-down events on to its own subscribers, and
 * gives the same stream to both panel and toolbar. The audio buttons' text and enabled state are
 * rebuilt from the stream each time it is set, reports audio, or is toggled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// The four mode buttons act as a radio group: their Checked state is written by
  /// SetImagePanelMouseAction_ from m_currentOperation, so exactly one is checked for any of the
  /// four modes.
  /// </summary>
  public class ImagePanelToolbar : ToolStrip
  {
    /// <summary>
    /// Raised after m_currentOperation has been updated, so a handler reading CurrentOperation sees
    /// the new mode.
    /// </summary>
    public event VoidHandler ImagePanelMouseActionChanged;
    public event VoidHandler ImagePanelClose;

    private ImagePanelMouseAction m_currentOperation;

    public ImagePanelToolbar()
    {
      RenderMode = ToolStripRenderMode.ManagerRenderMode;
      GripStyle = ToolStripGripStyle.Hidden;
      ImageScalingSize = new Size( 24, 24 );

      btnNone = new ImagePanelToolbarButton( "None", ImagePanelMouseAction.None );
      btnPan = new ImagePanelToolbarButton( "Pan", ImagePanelMouseAction.Pan );
      btnZoomIn = new ImagePanelToolbarButton( "ZoomIn", ImagePanelMouseAction.ZoomIn );
      btnZoomOut = new ImagePanelToolbarButton( "ZoomOut", ImagePanelMouseAction.ZoomOut );

      // The empty text is replaced by UpdateAudioButton_ at the end of the constructor.
      btnAudio = new ToolStripButton( "" );

      btnAudioOut = new ToolStripButton( "" );

      btnClose = new ToolStripButton( "Close" );

      Items.Add( btnNone );
      Items.Add( btnPan );
      Items.Add( btnZoomIn );
      Items.Add( btnZoomOut );
      Items.Add( btnAudio );
      Items.Add( btnAudioOut );
      Items.Add( btnClose );

      // m_stream is still null here, so None starts checked and the audio buttons start disabled
      // as "No Audio" and "No Mic".
      m_currentOperation = ImagePanelMouseAction.None;
      SetImagePanelMouseAction_();
      UpdateAudioButton_();
      UpdateAudioOutButton_();

      ItemClicked += new ToolStripItemClickedEventHandler( ToolbarClicked_ );
    }

    public ImagePanelMouseAction CurrentOperation
    {
      get
      {
        return m_currentOperation;
      }
    }

    /// <summary>
    /// Setting null disables both audio buttons. A non-null stream is subscribed to so the buttons
    /// update when it later reports audio or microphone becoming available.
    /// </summary>
    public IStream Stream
    {
      set
      {
        m_stream = value;

        if ( m_stream != null )
        {
          m_stream.AudioAvailable += new VoidHandler( StreamAudioAvailable_ );
          m_stream.AudioOutAvailable += new VoidHandler( StreamAudioOutAvailable_ );
        }
        UpdateAudioButton_();
        UpdateAudioOutButton_();
      }
    }

    private void StreamAudioAvailable_()
    {
      UpdateAudioButton_();
    }

    private void StreamAudioOutAvailable_()
    {
      UpdateAudioOutButton_();
    }

    private void UpdateAudioButton_()
    {
      // The label names the action a click would take: "Audio Off" while audio is on. With no
      // stream or no audio the button is disabled, so it cannot be clicked without a stream.
      if ( ( m_stream != null ) && m_stream.AudioPresent )
      {
        if ( m_stream.EnableAudio )
        {
          btnAudio.Text = "Audio Off";
        }
        else
        {
          btnAudio.Text = "Audio On";
        }
        btnAudio.Enabled = true;
      }
      else
      {
        btnAudio.Text = "No Audio";
        btnAudio.Enabled = false;
      }
      // Repaints the toolbar so the new label is drawn.
      Invalidate();
    }

    private void UpdateAudioOutButton_()
    {
      if ( ( m_stream != null ) && m_stream.AudioOutPresent )
      {
        if ( m_stream.EnableAudioOut )
        {
          btnAudioOut.Text = "Mic Off";
        }
        else
        {
          btnAudioOut.Text = "Mic On";
        }
        btnAudioOut.Enabled = true;
      }
      else
      {
        btnAudioOut.Text = "No Mic";
        btnAudioOut.Enabled = false;
      }
      Invalidate();
    }

    private void ToolbarClicked_( Object sender, ToolStripItemClickedEventArgs e )
    {
      if ( e.ClickedItem == btnClose )
      {
        if ( ImagePanelClose != null )
        {
          ImagePanelClose();
        }
      }
      else if (e.ClickedItem == btnAudio )
      {
        // Flips the stream's audio flag, then relabels the button to match the new state.
        if ( m_stream.EnableAudio )
        {
          m_stream.EnableAudio = false;
        }
        else
        {
          m_stream.EnableAudio = true;
        }
        UpdateAudioButton_();
      }
      else if ( e.ClickedItem == btnAudioOut )
      {
        if (m_stream.EnableAudioOut)
        {
          m_stream.EnableAudioOut = false;
        }
        else
        {
          m_stream.EnableAudioOut = true;
        }
        UpdateAudioOutButton_();
      }
      else
      {
        // Every item not matched above is one of the four mode buttons, so this cast holds for the
        // items added in the constructor.
        m_currentOperation = ( (ImagePanelToolbarButton)e.ClickedItem ).TheOperation;
        if ( ImagePanelMouseActionChanged != null )
        {
          ImagePanelMouseActionChanged();
        }
      }

      // Re-syncs the check marks after every click, including Close and audio clicks, where the
      // mode is unchanged.
      SetImagePanelMouseAction_();
    }

    private void SetImagePanelMouseAction_()
    {
      switch ( m_currentOperation )
      {
        case ImagePanelMouseAction.None:
          btnNone.Checked = true;
          btnPan.Checked = false;
          btnZoomIn.Checked = false;
          btnZoomOut.Checked = false;
          break;
        case ImagePanelMouseAction.Pan:
          btnNone.Checked = false;
          btnPan.Checked = true;
          btnZoomIn.Checked = false;
          btnZoomOut.Checked = false;
          break;
        case ImagePanelMouseAction.ZoomIn:
          btnNone.Checked = false;
          btnPan.Checked = false;
          btnZoomIn.Checked = true;
          btnZoomOut.Checked = false;
          break;
        case ImagePanelMouseAction.ZoomOut:
          btnNone.Checked = false;
          btnPan.Checked = false;
          btnZoomIn.Checked = false;
          btnZoomOut.Checked = true;
          break;
        // A value outside the four modes leaves the check marks as they were.
        default:
          break;
      }
    }

    private ImagePanelToolbarButton btnNone;

    private ImagePanelToolbarButton btnPan;

    private ImagePanelToolbarButton btnZoomIn;

    private ImagePanelToolbarButton btnZoomOut;

    private ToolStripButton btnAudio;

    private ToolStripButton btnAudioOut;

    private ToolStripButton btnClose;

    private IStream m_stream;
  }

  /// <summary>
  /// Stacks the toolbar above an ImagePanel and keeps the panel's mouse mode equal to the toolbar's
  /// current mode.
  /// </summary>
  public class ImagePanelAndToolbar : Control
  {
    public event EventHandler ImagePanelClick;
    public event VoidHandler ImagePanelClose;

    public ImagePanelAndToolbar()
    {
      m_toolbar = new ImagePanelToolbar();
      m_toolbar.ImagePanelMouseActionChanged += new VoidHandler( ImagePanelMouseActionChange_ );
      m_toolbar.ImagePanelClose += new VoidHandler( ImagePanelClose_ );
      this.Controls.Add( m_toolbar );

      m_imagePanel = new ImagePanel();
      m_imagePanel.Overlays = Overlay.None;
      // Puts the panel directly below the toolbar; its size is set later in OnLayout_.
      m_imagePanel.Location = new Point( 0, m_toolbar.Height );
      // Mouse-down, not click, is passed on as ImagePanelClick, with the panel as sender.
      m_imagePanel.MouseDown += new System.Windows.Forms.MouseEventHandler( OnImagePanelClick_ );
      this.Controls.Add( m_imagePanel );

      // The panel starts in the toolbar's initial mode, None.
      m_imagePanel.DefaultMouseAction = m_toolbar.CurrentOperation;

      Layout += new LayoutEventHandler( OnLayout_ );
    }

    void OnImagePanelClick_( object sender, EventArgs e)
    {
      if ( ImagePanelClick != null )
      {
        ImagePanelClick( sender, e );
      }
    }

    public IStreamWindow Stream
    {
      get
      {
        return m_imagePanel.StreamWindow; 
      }
      set
      {
        m_imagePanel.StreamWindow = value;
        // The toolbar gets the same object so its audio buttons follow this stream.
        m_toolbar.Stream = value;
      }
    }

    public Overlay Overlays
    {
      get
      {
        return m_imagePanel.Overlays;
      }
      set
      {
        m_imagePanel.Overlays = value;
      }
    }

    private void OnLayout_( Object sender, LayoutEventArgs e )
    {
      Rectangle clientRectangle = ClientRectangle;
      // The panel fills what the toolbar leaves: a 640x480 client area under a 31-pixel toolbar
      // gives a 640x449 panel.
      m_imagePanel.Size = new Size( clientRectangle.Width, clientRectangle.Height - m_toolbar.Height );
    }

    private void ImagePanelMouseActionChange_()
    {
      m_imagePanel.DefaultMouseAction = m_toolbar.CurrentOperation;
    }

    private void ImagePanelClose_()
    {
      if ( ImagePanelClose != null )
      {
        ImagePanelClose();
      }
    }

    private const int mouseWheelDeltaScale = 3000;
    private ImagePanel m_imagePanel;
    private ImagePanelToolbar m_toolbar;
  }
}
