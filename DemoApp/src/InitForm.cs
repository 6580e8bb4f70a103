/*
 * Starts Avigilon Control Center instances and opens a DemoAppForm for each one. "Init Shared"
 * creates one instance on its first click and reuses it on later clicks. "Init Unique" creates a
 * new instance on every click. Closing the form shuts the SDK down and cancels the close if
 * shutdown reports an error.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// Main form that allows init/shutdown of Avigilon Control Center object.
  /// 
  /// There are two options for init ACC:
  /// -shared instance, this option only inits ACC once, then any additional requests to 
  ///   init ACC reuse the previously inited instance.
  /// -unique instance, this option always inits a new instance of ACC.
  /// </summary>
  public class InitForm : Form
  {
    public InitForm()
    {
      Text = "ACC Demo App";
      //Set an explicit size
      Size = new Size( 300, 250 );

      m_initSharedButton = new Button();
      m_initSharedButton.Text = "Init Shared";
      m_initSharedButton.Location = new Point( 10, 10 );
      // Controls are stacked 10 pixels apart and are 300 - 40 = 260 pixels wide.
      m_initSharedButton.Width = Width - 40;
      m_initSharedButton.Click += new EventHandler( m_initSharedButton_Click );
      Controls.Add( m_initSharedButton );

      m_initUniqueButton = new Button();
      m_initUniqueButton.Text = "Init Unique";
      m_initUniqueButton.Location = new Point( 10, m_initSharedButton.Bottom + 10 );
      m_initUniqueButton.Width = Width - 40;
      m_initUniqueButton.Click += new EventHandler( m_initUniqueButton_Click );
      Controls.Add( m_initUniqueButton );

      m_autoDicoverCheckBox = new CheckBox();
      m_autoDicoverCheckBox.Text = "Auto discover sites";
      m_autoDicoverCheckBox.Location = new Point( 10, m_initUniqueButton.Bottom + 10 );
      m_autoDicoverCheckBox.Width = Width - 40;
      m_autoDicoverCheckBox.Checked = true;
      Controls.Add( m_autoDicoverCheckBox );

      m_exitButton = new Button();
      m_exitButton.Text = "Exit";
      m_exitButton.Location = new Point( 10, m_autoDicoverCheckBox.Bottom + 10 );
      m_exitButton.Width = Width - 40;
      m_exitButton.Click += new EventHandler( m_exitButton_Click );
      Controls.Add( m_exitButton );

      //set min max sizes so form size cannot be changed by user
      MinimumSize = Size;
      // Making the minimum and maximum size equal fixes the form at 300x250.
      MaximumSize = Size;
      MaximizeBox = false;
      SizeGripStyle = SizeGripStyle.Hide;
    }

    private void m_exitButton_Click( object sender, EventArgs e )
    {
      Close();
    }

    private void m_initUniqueButton_Click( object sender, EventArgs e )
    {
      try
      {
        SdkInitParams initParams = new SdkInitParams( 6, 14 );
        initParams.AutoDiscoverNvrs = m_autoDicoverCheckBox.Checked;
        initParams.ServiceMode = false;

        // Each click builds a separate instance, and it goes to DemoAppForm with true, while the
        // shared path passes false.
        IAvigilonControlCenter acc = new AvigilonSdk().CreateInstance( initParams );

        DemoAppForm demoForm = new DemoAppForm( acc, true );
        demoForm.Show( this );
      }
      catch ( Exception ex )
      {
        MessageBox.Show( "Failed to initialize Avigilon Control Center: " + ex.Message );
      }
    }

    private void m_initSharedButton_Click( object sender, EventArgs e )
    {
      try
      {
        // The checkbox is read only when the shared instance is first created, so changing it
        // afterwards does not affect the shared instance.
        if ( m_sharedAcc == null )
        {
          AvigilonSdk sdk = new AvigilonSdk();
          SdkInitParams initParams = new SdkInitParams( 6, 14 );
          initParams.AutoDiscoverNvrs = m_autoDicoverCheckBox.Checked;
          initParams.ServiceMode = false;
          m_sharedAcc = sdk.CreateInstance( initParams );
        }
        DemoAppForm demoForm = new DemoAppForm( m_sharedAcc, false );
        demoForm.Show( this );
      }
      catch ( Exception ex )
      {
        MessageBox.Show( "Failed to initialize Avigilon Control Center: " + ex.Message );
      }
    }

    protected override void OnFormClosing( FormClosingEventArgs e )
    {
      if ( m_sharedAcc != null )
      {
        //release the reference to the shared instance
        m_sharedAcc = null;
      }

      // Shutdown is called through a new AvigilonSdk object and needs no instance reference. The
      // shared reference is cleared first.
      AvigilonSdk sdk = new AvigilonSdk();
      AvgError ret = sdk.Shutdown();
      if ( ErrorHelper.IsError( ret ) )
      {
        MessageBox.Show( "Failed to shutdown sdk: " + ret.ToString() );
        // Cancelling keeps the form open after a failed shutdown, so closing can be tried again.
        e.Cancel = true;
      }
    }

    private IAvigilonControlCenter m_sharedAcc = null;
    private Button m_initSharedButton;
    private Button m_initUniqueButton;
    private CheckBox m_autoDicoverCheckBox;
    private Button m_exitButton;
  }
}
