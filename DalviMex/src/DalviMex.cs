/*
 * Main window of a Windows Forms client built on the ZaldaVo SDK through GarleTia calls. On load
 * it collects login details, initialises the SDK, sets the platform address and shows the SDK
 * version in the title, then hosts the preview page. The form shows one page at a time inside
 * groupBox2. Each menu button swaps in its page, resets that page's device and search fields,
 * disables its own button, re-enables the others and closes the preview or playback sources of
 * pages that are leaving view. Messages are prepended to the log list until Dispose sets the exit
 * flag and, only after a successful init, releases the SDK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace DalviMex
{
    public class DalviMex : Form
    {
        /// <summary>
        /// Holds the most recently constructed form; it is assigned in the constructor right after
        /// InitializeComponent.
        /// </summary>
        public static DalviMex sdkdemo = null;//public static data

        /// <summary>
        /// The page objects are created once in the constructor and reused. The buttons move the
        /// same instance back into groupBox2, so a page keeps its state except for what each click
        /// handler clears. LoginWin is created only in DalviMex_Load.
        /// </summary>
        public LocalConfig localconfigWin = null;
        public Preview previewWin = null;
        public Playback playbackWin = null;
        public Download downloadWin = null;
        public Login LoginWin = null;
        public VoiceTalkStreamTransport VoicetalkStreamTransportWin = null;

        /// <summary>
        /// Filled by reference from Login.getLoginInfo. The ID and key go to ZaldaVo_Init, and the
        /// address goes into the platform config.
        /// </summary>
        public string m_ARCID;
        public string m_ARCKey;
        public string m_PlatFormAddr;

        /// <summary>
        /// Guards ZaldaVo_Fini in Dispose so the SDK is only released after a successful
        /// ZaldaVo_Init.
        /// </summary>
        public bool m_isInit = false;//init GarleTia flag
        /// <summary>
        /// Set only in Dispose. Once it is true, printLogInfo adds no more rows.
        /// </summary>
        public bool m_isExit = false;//app exit flag

        //create components container
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button download_button;
        private System.Windows.Forms.Button playback_button;
        private System.Windows.Forms.Button preview_button;
        private System.Windows.Forms.Button local_config_button;
        private System.Windows.Forms.ListView listViewLogInfo;
        /// <summary>
        /// Its width of 1 hides the item's own empty text, so the two subitems land under the Time
        /// and Log Information columns.
        /// </summary>
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader log_time;
        private System.Windows.Forms.ColumnHeader log_info;
        private System.Windows.Forms.Button button_talk_stream;

        //constructor
        public DalviMex()
        {
            InitializeComponent();
            // The child pages are created after the designer controls exist.
            sdkdemo = this;//passing this demo handle to sdkdemo

            //new child window and record handle  
            localconfigWin = new LocalConfig();
            previewWin = new Preview();
            playbackWin = new Playback();
            downloadWin = new Download();
            VoicetalkStreamTransportWin = new VoiceTalkStreamTransport();
        }

        //Print log information in listView
        public void printLogInfo(string strLogInfo)
        {
            // A new ListViewItem starts with one empty subitem, its own text. Adding the time and
            // the message gives three cells that match the three columns. Inserting at index 0
            // keeps the newest entry on top.
            if (m_isExit == false)
            {
                string strTime;
                DateTime nowTime = DateTime.Now;
                nowTime = nowTime.ToLocalTime();//Return one veriable that value is current DateTime object.
                // Formatted with the current culture's default date and time pattern.
                strTime = nowTime.ToString();

                ListViewItem itemLogInfo = new ListViewItem();
                itemLogInfo.SubItems.Add(strTime);
                itemLogInfo.SubItems.Add(strLogInfo);
                listViewLogInfo.Items.Insert(0, itemLogInfo);
            }
        }

        //Ask the user before the demo is closed.
        private void DemoFormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Yes lets the close go ahead, which leads on to Dispose and SDK release. No sets
            // Cancel so the window stays open.
            if (MessageBox.Show("Logout?", "Prompt", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
            {
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
            }
        }

        //Form load: get login info, init SDK and set the platform address.
        private void DalviMex_Load(object sender, EventArgs e)
        {           
            LoginWin = new Login();
            // When no login info is returned, the form closes before the SDK is touched, so
            // m_isInit stays false and Dispose skips ZaldaVo_Fini.
            if (LoginWin.getLoginInfo(ref m_ARCID, ref m_ARCKey, ref m_PlatFormAddr) == false)
            {
                this.Close();
                return;
            }
            
            // ZaldaVo SDK init
            if (GarleTia.ZaldaVo_Init(m_ARCID, m_ARCKey) == false)
            {
                // Returning here leaves m_isInit false and no page hosted in groupBox2.
                printLogInfo("ZaldaVo_Init failed!");
                return;
            }
            //set platform config
            printLogInfo("ZaldaVo_Init succ.");
            // Set only after a successful init, because Dispose relies on it to pair ZaldaVo_Fini
            // with ZaldaVo_Init.
            m_isInit = true;

            ZaldaVo_PLATFORM_ADDR stPfAddr = new ZaldaVo_PLATFORM_ADDR();
            // The SDK takes the platform address as a pointer. The managed struct is marshalled
            // into an unmanaged buffer sized by Marshal.SizeOf, and that pointer is passed to
            // ZaldaVo_SetLocalConfig.
            IntPtr pPfAddr = Marshal.AllocHGlobal(Marshal.SizeOf(stPfAddr));
            stPfAddr.szAddr = m_PlatFormAddr;            
            Marshal.StructureToPtr(stPfAddr, pPfAddr, true);
            if (GarleTia.ZaldaVo_SetLocalConfig(ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR, pPfAddr))
            {
                string strInfo = "The platfrom config was set succ.";
                printLogInfo(strInfo);
            }
            else
            {
                // On failure the SDK's last error code is appended so the log shows why the
                // address was rejected. Loading continues either way.
                string strInfo = "ZaldaVo_SetLocalConfig failed[ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR]! Error code = " + GarleTia.ZaldaVo_GetLastError().ToString(); ;
                printLogInfo(strInfo);
            }
                        
            // The SDK fills this 32-byte buffer, and all 32 bytes are decoded as UTF-8 into the
            // window title.
            byte[] pVersion = new byte[32];                        
            int iRes = GarleTia.ZaldaVo_GetSDKVersion(pVersion);
            string version = System.Text.Encoding.UTF8.GetString(pVersion);
            this.Text = "DalviMex      Version：" +  version;
            //show preview window
            previewWin.Show();
            groupBox2.Controls.Clear();
            groupBox2.Controls.Add(previewWin);           
            ////clear last device channel
            previewWin.deviceList.selectDeviceSerial.clearText();
            previewWin.deviceList.deviceCamera.clearItems();
            //show step stream Config param to preview device stream. 
            previewWin.streamConfig.showConfigParam();
            //menu enable bool
            local_config_button.Enabled = true;
            preview_button.Enabled = false;
            playback_button.Enabled = true;
            download_button.Enabled = true;
            button_talk_stream.Enabled = true;
        }

        //Click local config button, show local config UI.
        private void local_config_button_Click(object sender, EventArgs e)
        {
            // This is the only page that hides the log list; every other button shows it again.
            // Preview and playback sources are closed because both pages are leaving view.
            listViewLogInfo.Hide();
            localconfigWin.Show();                      
            groupBox2.Controls.Clear();
            groupBox2.Controls.Add(localconfigWin);           
            local_config_button.Enabled = false;
            preview_button.Enabled = true;
            playback_button.Enabled = true;
            download_button.Enabled = true;
            button_talk_stream.Enabled = true;
            previewWin.closePriviewSource();;
            playbackWin.closePlayBackSource(); ;
        }

        //Click VoiceTalk stream button, show VoiceTalk stream transport UI.
        private void voicetalk_stream_button_Click(object sender, EventArgs e)
        {
            // The talk page clears its own device list and then reopens device querying. Both
            // preview and playback sources are closed.
            listViewLogInfo.Show();
            VoicetalkStreamTransportWin.Show();
            groupBox2.Controls.Clear();
            groupBox2.Controls.Add(VoicetalkStreamTransportWin);
            //clear last device channel
            VoicetalkStreamTransportWin.deviceList.selectDeviceSerial.clearText();
            VoicetalkStreamTransportWin.deviceList.deviceCamera.clearItems();
            VoicetalkStreamTransportWin.deviceList.enableDeviceSerialsNum(true); //enable query device 
            //menu enable bool
            local_config_button.Enabled = true;
            preview_button.Enabled = true;
            playback_button.Enabled = true;
            download_button.Enabled = true;
            button_talk_stream.Enabled = false;
            previewWin.closePriviewSource();
            playbackWin.closePlayBackSource(); ;
        }

        //Click preview button, show preview UI.
        private void preview_button_Click(object sender, EventArgs e)
        {
            listViewLogInfo.Show();
            // Only playback is closed here, since the preview page is the one being shown.
            previewWin.Show();
            groupBox2.Controls.Clear();
            groupBox2.Controls.Add(previewWin);           
            ////clear last device channel
            previewWin.deviceList.selectDeviceSerial.clearText();
            previewWin.deviceList.deviceCamera.clearItems();
            //show step stream Config param to preview device stream. 
            previewWin.streamConfig.showConfigParam();
            previewWin.deviceList.enableDeviceSerialsNum(true); //enable query device 
            //menu enable bool
            local_config_button.Enabled = true;
            preview_button.Enabled = false;
            playback_button.Enabled = true;
            download_button.Enabled = true;
            button_talk_stream.Enabled = true;
            playbackWin.closePlayBackSource(); ;
        }

        //Click playback button, Show playback UI.     
        private void playback_button_Click(object sender, EventArgs e)
        {
            listViewLogInfo.Show();
            playbackWin.Show();
            groupBox2.Controls.Clear();
            groupBox2.Controls.Add(playbackWin);            
            //clear last device channel
            playbackWin.deviceList.selectDeviceSerial.clearText();
            //clear last search video 
            playbackWin.deviceList.searchVideo.searchVideoClear();
            // The search-video control is switched to playback mode with download off; the
            // download page turns it back on.
            playbackWin.deviceList.searchVideo.setDownloadEnable(false);
            //show step stream Config param to preview device stream.
            playbackWin.streamConfig.showConfigParam();
            // Device querying is re-enabled after the fields are cleared, as on the other pages.
            playbackWin.deviceList.enableDeviceSerialsNum(true); //enable query device 
            //menu enable bool
            local_config_button.Enabled = true;
            preview_button.Enabled = true;
            playback_button.Enabled = false;
            download_button.Enabled = true;
            button_talk_stream.Enabled = true;
            previewWin.closePriviewSource();
        }

        //Click download button, Show download UI.      
        private void download_button_Click(object sender, EventArgs e)
        {
            listViewLogInfo.Show();
            downloadWin.Show();
            groupBox2.Controls.Clear();
            groupBox2.Controls.Add(downloadWin);            
            //clear last device channel
            downloadWin.deviceList.selectDeviceSerial.clearText();
            //clear last search video 
            downloadWin.deviceList.searchVideo.searchVideoClear();  
            // The download page turns downloading on in the same kind of search-video control that
            // playback turns off.
            downloadWin.deviceList.searchVideo.setDownloadEnable(true);
            downloadWin.deviceList.enableDeviceSerialsNum(true); //enable query device 
            //menu enable bool
            local_config_button.Enabled = true;
            preview_button.Enabled = true;
            playback_button.Enabled = true;
            download_button.Enabled = false;
            button_talk_stream.Enabled = true;
            // Both live preview and playback are closed before downloads start.
            previewWin.closePriviewSource();
            playbackWin.closePlayBackSource();
        }
        
        // clean up any resources being used
        protected override void Dispose(bool disposing)
        {
            // Set before ZaldaVo_Fini so that printLogInfo stops adding rows while the form is
            // being torn down.
            this.m_isExit = true; //app exit flag
            
            // release ZaldaVo SDK
            if (m_isInit == true)
            {
                // SDK release runs whether Dispose is called with disposing true or false, as long
                // as the SDK was initialised.
                if (false == GarleTia.ZaldaVo_Fini())
                {
                    printLogInfo("ZaldaVo_Fini failed.");
                }
            }
            
            // Managed components are disposed only on the explicit disposing path. The base call
            // then releases the form's own handles.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the menu buttons sit in a column on the right in groupBox1, groupBox2
        /// at the top left hosts the current page and grows to fit it through AutoSize, and the log
        /// list sits below. Each button's Click handler, plus the form's Load and FormClosing
        /// handlers, are wired at the end of their sections.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.download_button = new System.Windows.Forms.Button();
            this.playback_button = new System.Windows.Forms.Button();
            this.preview_button = new System.Windows.Forms.Button();
            this.button_talk_stream = new System.Windows.Forms.Button();
            this.local_config_button = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.listViewLogInfo = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.log_time = new System.Windows.Forms.ColumnHeader();
            this.log_info = new System.Windows.Forms.ColumnHeader();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.download_button);
            this.groupBox1.Controls.Add(this.playback_button);
            this.groupBox1.Controls.Add(this.preview_button);
            this.groupBox1.Controls.Add(this.button_talk_stream);
            this.groupBox1.Controls.Add(this.local_config_button);
            this.groupBox1.Location = new System.Drawing.Point(1068, 2);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(175, 630);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            // 
            // download_button
            // 
            this.download_button.Location = new System.Drawing.Point(20, 180);
            this.download_button.Name = "download_button";
            this.download_button.Size = new System.Drawing.Size(137, 34);
            this.download_button.TabIndex = 3;
            this.download_button.TabStop = false;
            this.download_button.Text = "Download";
            this.download_button.UseVisualStyleBackColor = true;
            this.download_button.Click += new System.EventHandler(this.download_button_Click);
            // 
            // playback_button
            // 
            this.playback_button.Location = new System.Drawing.Point(20, 111);
            this.playback_button.Name = "playback_button";
            this.playback_button.Size = new System.Drawing.Size(137, 34);
            this.playback_button.TabIndex = 2;
            this.playback_button.TabStop = false;
            this.playback_button.Text = "Playback";
            this.playback_button.UseVisualStyleBackColor = true;
            this.playback_button.Click += new System.EventHandler(this.playback_button_Click);
            // 
            // preview_button
            // 
            this.preview_button.Location = new System.Drawing.Point(19, 45);
            this.preview_button.Name = "preview_button";
            this.preview_button.Size = new System.Drawing.Size(137, 33);
            this.preview_button.TabIndex = 1;
            this.preview_button.TabStop = false;
            this.preview_button.Text = "Live View";
            this.preview_button.UseMnemonic = false;
            this.preview_button.UseVisualStyleBackColor = true;
            this.preview_button.Click += new System.EventHandler(this.preview_button_Click);
            // 
            // button_talk_stream
            // 
            this.button_talk_stream.Location = new System.Drawing.Point(20, 245);
            this.button_talk_stream.Name = "button_talk_stream";
            this.button_talk_stream.Size = new System.Drawing.Size(136, 35);
            this.button_talk_stream.TabIndex = 0;
            this.button_talk_stream.TabStop = false;
            this.button_talk_stream.Text = "VoiceTalk Stream Transport";
            this.button_talk_stream.UseVisualStyleBackColor = true;
            this.button_talk_stream.Click += new System.EventHandler(this.voicetalk_stream_button_Click);
            // 
            // local_config_button
            // 
            this.local_config_button.Location = new System.Drawing.Point(20, 310);
            this.local_config_button.Name = "local_config_button";
            this.local_config_button.Size = new System.Drawing.Size(137, 32);
            this.local_config_button.TabIndex = 0;
            this.local_config_button.TabStop = false;
            this.local_config_button.Text = "Local Config";
            this.local_config_button.UseVisualStyleBackColor = true;
            this.local_config_button.Click += new System.EventHandler(this.local_config_button_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.AutoSize = true;
            this.groupBox2.Location = new System.Drawing.Point(2, 2);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(1060, 280);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            // 
            // listViewLogInfo
            // 
            this.listViewLogInfo.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.log_time,
            this.log_info});
            this.listViewLogInfo.FullRowSelect = true;
            this.listViewLogInfo.GridLines = true;
            this.listViewLogInfo.Location = new System.Drawing.Point(2, 536);
            this.listViewLogInfo.Name = "listViewLogInfo";
            this.listViewLogInfo.Size = new System.Drawing.Size(1060, 344);
            this.listViewLogInfo.TabIndex = 2;
            this.listViewLogInfo.UseCompatibleStateImageBehavior = false;
            this.listViewLogInfo.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Width = 1;
            // 
            // log_time
            // 
            this.log_time.Text = "Time";
            this.log_time.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.log_time.Width = 180;
            // 
            // log_info
            // 
            this.log_info.Text = "Log Information";
            this.log_info.Width = 875;
            // 
            // DalviMex
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1246, 884);
            this.Controls.Add(this.listViewLogInfo);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "DalviMex";
            this.Text = "DalviMex";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DemoFormClosing);
            this.Load += new System.EventHandler(this.DalviMex_Load);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
