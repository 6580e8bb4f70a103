/*
 * Hosts a live-view screen for one device. Load places a channel picker and a device list inside
 * the control. The screen has a 2×2 grid of video panels, one large panel, and buttons for live
 * view, audio and voice talk. Starting live view reads the selected serial and channel list,
 * creates one PreviewInstance per channel bound to a panel's window handle, then closes the device
 * and channel lists; stopping undoes each step and reopens them. Clicking a grid panel stores its
 * number in m_selectPanel, which the audio button uses to find the instance drawing into that
 * panel. Border highlighting sets the shared colour and width fields, repaints one wrapper
 * synchronously, then resets the fields before repainting the rest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalviMex
{
    /// <summary>
    /// 预览
    /// </summary>
    public class Preview : UserControl
    {
        /// <summary>
        /// 存储的预览实例
        /// </summary>
        private static List<PreviewInstance> m_listPreviewInstance = new List<PreviewInstance>();

        /// <summary>
        /// Set true by the start branch of button_start_preview_Click and cleared only after every
        /// instance has stopped; it picks which branch that handler runs and gates
        /// button_sound_Click and closePriviewSource.
        /// </summary>
        private bool m_previewIsStarted = false;

        /// <summary>
        ///  实例化设备列表类 
        /// </summary>
        public pubilc.DeviceList deviceList;

        /// <summary>
        /// Created in the constructor; setConfigParam is called on it just before the preview
        /// instances are created at start time.
        /// </summary>
        public StreamConfig streamConfig;
        /// <summary>
        /// One audio flag for the whole view, not one per panel: after audio is opened on one
        /// panel, the next press tries to close audio on whichever panel is selected at that
        /// moment. Reset to false whenever live view stops.
        /// </summary>
        private bool m_bopenSound = false;

        /// <summary>
        /// 存储预览显示窗口panel
        /// </summary>
        private List<Panel> m_listPanel = new List<Panel>();

        // 声明voicetalk实例和预览实例是否开启voicetalk
        private VoioceTalkInstance m_voicetalkInstance;
        /// <summary>
        /// Drives the two branches of button_voicetalk_Click and is separate from
        /// m_previewIsStarted, so the voice-talk handler does not check whether live view is
        /// running.
        /// </summary>
        private bool m_bVoiceTalkIsStarted = false;


        /// <summary>
        /// 布局类型
        /// </summary>
        private bool bPanel1Max = false;
        /// <summary>
        /// Like bPanel1Max, each flag records whether that grid panel's double-click handler has
        /// enlarged it; the next double-click on the same panel takes the restore branch.
        /// </summary>
        private bool bPane12Max = false;
        private bool bPane13Max = false;
        private bool bPane14Max = false;

        /// <summary>
        /// 窗口边框的颜色
        /// </summary>
        private Color panelBorderColor = System.Drawing.Color.Black;

        /// <summary>
        /// 获取当前选中的画布
        /// </summary>
        private int m_selectPanel = 0;

        /// <summary>
        /// Channel count from the last start. A value of 1 selects the large panel_review5, and 2
        /// to 4 select the grid. It is not reset on stop, but button_sound_Click returns before
        /// reading it when live view is off.
        /// </summary>
        private int m_previewNum = 0;
        /// <summary>
        /// Border width read by the four Paint handlers together with panelBorderColor: 2 only
        /// while the selected wrapper is being repainted, 0 otherwise.
        /// </summary>
        private int wigth;

        private System.ComponentModel.IContainer components = null;
        private GroupBox groupBox_preview;
        private GroupBox groupBox_PreConfig;
        /// <summary>
        /// Its text switches between Start and Stop Live View in step with m_previewIsStarted.
        /// </summary>
        private Button button_start_preview;
        private Label label1;
        /// <summary>
        /// Read at start time and passed with every channel to startPreview; the designer masks
        /// what is typed with the system password character.
        /// </summary>
        private TextBox textVideoKey;
        /// <summary>
        /// Each grid video panel sits at (2,2) inside a 170×134 wrapper (panel1 to panel4) at
        /// 164×128. Its window handle is what a PreviewInstance draws into, and its Click and
        /// DoubleClick events drive selection and enlargement.
        /// </summary>
        private Panel panel_review1;
        private Panel panel_review4;
        private Panel panel_review2;
        private Panel panel_review3;
        /// <summary>
        /// Large single-channel view placed directly on this control over the same area as the
        /// grid. It is added to Controls before groupBox_preview, so it sits in front of the grid,
        /// and toggling its Visible switches between the one-channel view and the four-panel grid.
        /// </summary>
        private Panel panel_review5;
        private Button button_sound;
        /// <summary>
        /// Offers only Yes and No as a drop-down list with no initial selection, so its Text is
        /// empty until the user picks one. Anything but Yes means the stream is not saved. It is
        /// disabled while live view runs.
        /// </summary>
        private ComboBox comboBox_SaveStream;
        private Label label_savePriviewFile;
        private Label label4;
        private Label label3;
        private Label label5;
        private Label label2;
        /// <summary>
        /// Wrapper panels whose Paint handlers draw the coloured border; their BorderStyle is
        /// FixedSingle for the selected wrapper and None for the others.
        /// </summary>
        private Panel panel1;
        private Panel panel4;
        private Panel panel3;
        private Panel panel2;
        /// <summary>
        /// Its text switches between Start and Stop Voice Talk in step with m_bVoiceTalkIsStarted.
        /// </summary>
        private Button button_voicetalk;
        private Label dev_serial_label;
        /// <summary>
        /// Every change to this text is pushed into deviceList and its child views by
        /// dev_serial_input_TextChanged.
        /// </summary>
        private TextBox dev_serial_input;



        /// <summary>
        /// 构造函数，必须调用（用以加载窗体资源）
        /// </summary>
        public Preview()
        {
            // The controls are built first; deviceList and streamConfig are created only here, and
            // Preview_Load and every handler rely on deviceList being non-null.
            InitializeComponent();
            deviceList = new pubilc.DeviceList();
            streamConfig = new StreamConfig();
        }

        /// <summary>
        /// Shows the device list and moves its channel view (deviceCamera) into groupBox_PreConfig,
        /// replacing whatever that group held. It then sets m_bChannel on deviceList and appends
        /// the device list itself to this control.
        /// </summary>
        private void Preview_Load(object sender, EventArgs e)
        {
            // 加载设备列表
            deviceList.Show();
            deviceList.deviceCamera.Show();
            // 加载预览配置
            this.groupBox_PreConfig.Controls.Clear();
            this.groupBox_PreConfig.Controls.Add(deviceList.deviceCamera);
            deviceList.m_bChannel = true;
            // The device list goes below the view, which grows to hold it.
            deviceList.Top = Height;
            Height += deviceList.Height;
            Controls.Add(deviceList);

        }

        /// <summary>
        /// 停止画面处理
        /// </summary>
        public void closePriviewSource()
        {
            // Same teardown as the stop branch of button_start_preview_Click. If any stopPreview
            // returns false, the method returns at once: the remaining instances are untouched,
            // earlier ones keep m_iHandle at -1, and m_previewIsStarted stays true, so a later
            // call walks the list again from the start.
            if (m_previewIsStarted)
            {
                for (int i = 0; i < m_listPreviewInstance.Count; i++)
                {
                    if (!m_listPreviewInstance[i].stopPreview())
                    {
                        return;
                    }
                    m_listPreviewInstance[i].m_iHandle = -1;
                }
                // stop成功，
                panel_review5.Visible = true;
                // The three maps are static on PreviewInstance and are cleared together with the
                // list. m_listPreviewInstance is also static, so it is shared by every Preview
                // object.
                PreviewInstance.m_handleMap.Clear();
                PreviewInstance.m_fileHandleMap.Clear();
                PreviewInstance.m_fileNameMap.Clear();
                m_listPreviewInstance.Clear();
                m_previewIsStarted = false;

                // 加载设备列表
                deviceList.openDeviceSource();
                // 加载预览配置
                deviceList.deviceCamera.openChannelSource();

                comboBox_SaveStream.Enabled = true;
                button_start_preview.Text = "Start Live View";
                m_bopenSound = false;
                button_sound.Text = "Audio On";
            }
            // Runs whether or not live view was on. Clearing a non-empty box raises TextChanged,
            // which pushes an empty serial into deviceList through dev_serial_input_TextChanged.
            dev_serial_input.Clear();
        }

        /// <summary>
        /// 开始预览
        /// </summary>
        private void button_start_preview_Click(object sender, EventArgs e)
        {
            // Toggles live view. Before either branch, the selection is dropped: m_selectPanel
            // goes to 0, every wrapper loses its FixedSingle border, and each is repainted with a
            // black 0-width border.
            string result;
            string deviceSerial = "";
            int sensorId = -1;
            m_selectPanel = 0;
            panel1.BorderStyle = BorderStyle.None;
            panel2.BorderStyle = BorderStyle.None;
            panel3.BorderStyle = BorderStyle.None;
            panel4.BorderStyle = BorderStyle.None;
            panelBorderColor = Color.Black;
            wigth = 0;
            panel1.Invalidate();
            panel1.Update();
            panel2.Invalidate();
            panel2.Update();
            panel4.Invalidate();
            panel4.Update();
            panel3.Invalidate();
            panel3.Update();

            if (!m_previewIsStarted)
            {
                // 须先获取设备serial,否则无法获取sensorID
                deviceSerial = deviceList.selectDeviceSerial.getDeviceSerial();
                // Both lists are emptied before the serial check, so a start that fails that check
                // leaves them empty.
                m_listPreviewInstance.Clear();
                m_listPanel.Clear();
                List<string> channelStringList = null;
                // getSelectChannelList fills the list through ref. Sort uses default string order,
                // so channels "2" and "10" come out as "10", "2", and "10" is drawn in
                // panel_review1.
                deviceList.deviceCamera.getSelectChannelList(ref channelStringList);
                channelStringList.Sort();

                if ("" == deviceSerial)
                {
                    result = "Device serial not exist, start preview failed!";
                    sdkdemo.printLogInfo(result);
                    return;
                }

                // 实例化对象，将panel对象存储进列表
                m_previewNum = channelStringList.Count;

                if (1 == m_previewNum)
                {
                    panel_review5.Visible = true;
                }
                else if (m_previewNum > 1 && m_previewNum <= 4)
                {
                    panel_review5.Visible = false;
                    m_listPanel.Add(panel_review1);
                    m_listPanel.Add(panel_review2);
                    m_listPanel.Add(panel_review3);
                    m_listPanel.Add(panel_review4);
                }
                else
                {
                    result = "Please select at least one channel!";
                    sdkdemo.printLogInfo(result);
                    return;
                }

                // 开始预览
                string strSaveFile = comboBox_SaveStream.Text;
                bool bSaveStream = false;
                if ("Yes" == strSaveFile)
                {
                    bSaveStream = true;
                }

                streamConfig.setConfigParam();
                // Each channel gets its own PreviewInstance whose m_previewWnd is its target
                // panel's handle cast to int; button_sound_Click later finds instances by
                // comparing this value with a panel's handle.
                for (int i = 0; i < m_previewNum; i++)
                {
                    PreviewInstance instanceData = new PreviewInstance();
                    // 如果只预览一个，使用大窗口预览，否则使用四分屏
                    if (1 == m_previewNum)
                    {
                        instanceData.m_previewWnd = (int)panel_review5.Handle;
                        sensorId = int.Parse(channelStringList[0]);
                    }
                    else
                    {
                        instanceData.m_previewWnd = (int)(m_listPanel[i].Handle);
                        sensorId = int.Parse(channelStringList[i]);
                    }

                    // An instance whose startPreview returns false is dropped and its panel stays
                    // blank, while the loop carries on with the remaining channels.
                    if (instanceData.startPreview(deviceSerial, sensorId, this.textVideoKey.Text.ToString(), bSaveStream))//启动预览;
                    {
                        m_listPreviewInstance.Add(instanceData);
                    }
                }

                // Set even if no instance started, so the button switches to Stop and the next
                // press runs the stop branch over an empty list.
                m_previewIsStarted = true;

                // The save choice is locked, and the device and channel lists are closed, for the
                // duration of live view; the stop branch and closePriviewSource undo all three.
                comboBox_SaveStream.Enabled = false;

                // 关闭设备列表
                deviceList.closeDeviceSource();

                // 关闭设备通道列表
                deviceList.deviceCamera.closeChannelSource();

                button_start_preview.Text = "Stop Live View";
            }
            else
            {
                // Stops instances in list order. A false return leaves live view marked as started
                // with only the earlier instances stopped, and the next press retries from the
                // first one.
                for (int i = 0; i < m_listPreviewInstance.Count; i++)
                {
                    if (!m_listPreviewInstance[i].stopPreview())
                    {
                        return;
                    }
                    // 停止解码，将预览窗口置为无效
                    m_listPreviewInstance[i].m_iHandle = -1;
                }
                // stop成功，
                panel_review5.Visible = true;
                // With panel_review5 shown again and the static maps and list cleared, the view
                // returns to its idle state. Audio is reset too, because the instances it belonged
                // to are gone.
                PreviewInstance.m_handleMap.Clear();
                PreviewInstance.m_fileHandleMap.Clear();
                PreviewInstance.m_fileNameMap.Clear();
                m_listPreviewInstance.Clear();
                m_previewIsStarted = false;

                // 加载设备列表
                deviceList.openDeviceSource();
                // 加载预览配置
                deviceList.deviceCamera.openChannelSource();

                comboBox_SaveStream.Enabled = true;
                button_start_preview.Text = "Start Live View";
                m_bopenSound = false;
                button_sound.Text = "Audio On";
            }

        }

        /// <summary>
        /// 窗口1双击事件，双击最大化，再双击恢复
        /// </summary>
        private void panel_review1_DoubleClick(object sender, EventArgs e)
        {
            // First double-click enlarges wrapper panel1 to 334×268 at (3,3) and its video panel
            // to fill it, hiding the other wrappers, their video panels and panel_review5. The
            // second double-click returns it to its grid cell at (1,9), 170×134. No preview call
            // is made; only sizes and visibility change.
            if (!bPanel1Max)
            {
                this.panel1.Visible = true;
                this.panel1.Location = new System.Drawing.Point(3, 3);
                this.panel1.Size = new System.Drawing.Size(334, 268);
                this.panel2.Visible = false;
                this.panel3.Visible = false;
                this.panel4.Visible = false;
                this.panel_review5.Visible = false;
                this.panel_review2.Visible = false;
                this.panel_review3.Visible = false;
                this.panel_review4.Visible = false;

                this.panel_review1.Location = new System.Drawing.Point(0, 0);
                this.panel_review1.Size = new System.Drawing.Size(334, 268);
                this.panel_review1.Visible = true;
                bPanel1Max = true;
            }
            else
            {
                this.panel_review5.Visible = false;

                this.panel_review2.Visible = true;
                this.panel_review3.Visible = true;
                this.panel_review4.Visible = true;
                this.panel_review1.Location = new System.Drawing.Point(2, 2);
                this.panel_review1.Size = new System.Drawing.Size(164, 128);
                this.panel_review1.Visible = true;
                bPanel1Max = false;

                this.panel1.Visible = true;
                this.panel1.Location = new System.Drawing.Point(1, 9);
                this.panel1.Size = new System.Drawing.Size(170, 134);
                this.panel2.Visible = true;
                this.panel3.Visible = true;
                this.panel4.Visible = true;
                // The restored wrapper gets the red highlight the same way the Click handlers do:
                // colour and width are set, it is repainted synchronously, then the fields are
                // reset before the other three repaint in black.
                this.panel1.BorderStyle = BorderStyle.FixedSingle;
                panelBorderColor = Color.Red;
                wigth = 2;
                panel1.Invalidate();
                panel1.Update();
                panelBorderColor = Color.Black;
                wigth = 0;
                panel2.Invalidate();
                panel2.Update();
                panel4.Invalidate();
                panel4.Update();
                panel3.Invalidate();
                panel3.Update();
            }
        }

        /// <summary>
        /// 窗口2双击事件，双击最大化，再双击恢复
        /// </summary>
        private void panel_review2_DoubleClick(object sender, EventArgs e)
        {
            // Same enlarge and restore as panel_review1_DoubleClick, for wrapper panel2, whose
            // grid cell is (171,9).
            if (!bPane12Max)
            {

                this.panel1.Visible = false;
                this.panel2.Visible = true;
                this.panel2.Location = new System.Drawing.Point(3, 3);
                this.panel2.Size = new System.Drawing.Size(334, 268);
                this.panel3.Visible = false;
                this.panel4.Visible = false;
                this.panel_review5.Visible = false;
                this.panel_review1.Visible = false;
                this.panel_review3.Visible = false;
                this.panel_review4.Visible = false;

                this.panel_review2.Location = new System.Drawing.Point(0, 0);
                this.panel_review2.Size = new System.Drawing.Size(334, 268);
                this.panel_review2.Visible = true;
                bPane12Max = true;
            }
            else
            {
                this.panel_review5.Visible = false;

                this.panel_review1.Visible = true;
                this.panel_review3.Visible = true;
                this.panel_review4.Visible = true;
                this.panel_review2.Location = new System.Drawing.Point(2, 2);
                this.panel_review2.Size = new System.Drawing.Size(164, 128);
                this.panel_review2.Visible = true;
                bPane12Max = false;

                this.panel1.Visible = true;
                this.panel2.Visible = true;
                this.panel2.Location = new System.Drawing.Point(171, 9);
                this.panel2.Size = new System.Drawing.Size(170, 134);
                this.panel3.Visible = true;
                this.panel4.Visible = true;
                this.panel2.BorderStyle = BorderStyle.FixedSingle;
                panelBorderColor = Color.Red;
                wigth = 2;
                panel2.Invalidate();
                panel2.Update();
                panelBorderColor = Color.Black;
                wigth = 0;
                panel1.Invalidate();
                panel1.Update();
                panel4.Invalidate();
                panel4.Update();
                panel3.Invalidate();
                panel3.Update();
            }
        }

        /// <summary>
        /// 窗口3双击事件，双击最大化，再双击恢复
        /// </summary>
        private void panel_review3_DoubleClick(object sender, EventArgs e)
        {
            // Same enlarge and restore for wrapper panel3, whose grid cell is (1,143).
            if (!bPane13Max)
            {
                this.panel1.Visible = false;
                this.panel2.Visible = false;
                this.panel3.Visible = true;
                this.panel3.Location = new System.Drawing.Point(3, 3);
                this.panel3.Size = new System.Drawing.Size(334, 268);
                this.panel4.Visible = false;
                this.panel_review5.Visible = false;
                this.panel_review1.Visible = false;
                this.panel_review2.Visible = false;
                this.panel_review4.Visible = false;

                this.panel_review3.Location = new System.Drawing.Point(0, 0);
                this.panel_review3.Size = new System.Drawing.Size(334, 268);
                this.panel_review3.Visible = true;
                bPane13Max = true;
            }
            else
            {
                this.panel_review5.Visible = false;
                this.panel_review1.Visible = true;
                this.panel_review2.Visible = true;
                this.panel_review4.Visible = true;
                this.panel_review3.Location = new System.Drawing.Point(2, 2);
                this.panel_review3.Size = new System.Drawing.Size(164, 128);
                this.panel_review3.Visible = true;
                bPane13Max = false;

                this.panel1.Visible = true;
                this.panel2.Visible = true;
                this.panel3.Visible = true;
                this.panel3.Location = new System.Drawing.Point(1, 143);
                this.panel3.Size = new System.Drawing.Size(170, 134);
                this.panel4.Visible = true;
                this.panel3.BorderStyle = BorderStyle.FixedSingle;
                panelBorderColor = Color.Red;
                wigth = 2;
                panel3.Invalidate();
                panel3.Update();
                panelBorderColor = Color.Black;
                wigth = 0;
                panel1.Invalidate();
                panel1.Update();
                panel2.Invalidate();
                panel2.Update();
                panel4.Invalidate();
                panel4.Update();
            }
        }

        /// <summary>
        /// 窗口4双击事件，双击最大化，再双击恢复
        /// </summary>
        private void panel_review4_DoubleClick(object sender, EventArgs e)
        {
            // Same enlarge and restore for wrapper panel4, whose grid cell is (171,143).
            if (!bPane14Max)
            {
                this.panel1.Visible = false;
                this.panel2.Visible = false;
                this.panel3.Visible = false;
                this.panel4.Visible = true;
                this.panel4.Location = new System.Drawing.Point(3, 3);
                this.panel4.Size = new System.Drawing.Size(334, 268);
                this.panel_review5.Visible = false;
                this.panel_review1.Visible = false;
                this.panel_review2.Visible = false;
                this.panel_review3.Visible = false;

                this.panel_review4.Location = new System.Drawing.Point(0, 0);
                this.panel_review4.Size = new System.Drawing.Size(334, 268);
                this.panel_review4.Visible = true;
                bPane14Max = true;
            }
            else
            {
                this.panel_review5.Visible = false;
                this.panel_review1.Visible = true;
                this.panel_review2.Visible = true;
                this.panel_review3.Visible = true;
                this.panel_review4.Location = new System.Drawing.Point(2, 2);
                this.panel_review4.Size = new System.Drawing.Size(164, 128);
                this.panel_review4.Visible = true;
                bPane14Max = false;

                this.panel1.Visible = true;
                this.panel2.Visible = true;
                this.panel3.Visible = true;
                this.panel4.Visible = true;
                this.panel4.Location = new System.Drawing.Point(171, 143);
                this.panel4.Size = new System.Drawing.Size(170, 134);
                this.panel4.BorderStyle = BorderStyle.FixedSingle;
                panelBorderColor = Color.Red;
                wigth = 2;
                panel4.Invalidate();
                panel4.Update();
                panelBorderColor = Color.Black;
                wigth = 0;
                panel1.Invalidate();
                panel1.Update();
                panel2.Invalidate();
                panel2.Update();
                panel3.Invalidate();
                panel3.Update();
            }
        }

        /// <summary>
        /// 窗口1选择事件
        /// </summary>
        private void panel_review1_Click(object sender, EventArgs e)
        {
            // Records grid panel 1 as selected for the audio button. Invalidate alone would defer
            // painting until after the fields are reset to black and 0; Update paints panel1
            // immediately while the red, 2-pixel values are still set.
            m_selectPanel = 1;
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel2.BorderStyle = BorderStyle.None;
            panel3.BorderStyle = BorderStyle.None;
            panel4.BorderStyle = BorderStyle.None;
            panelBorderColor = Color.Red;
            wigth = 2;
            panel1.Invalidate();
            panel1.Update();
            panelBorderColor = Color.Black;
            wigth = 0;
            panel2.Invalidate();
            panel2.Update();
            panel4.Invalidate();
            panel4.Update();
            panel3.Invalidate();
            panel3.Update();
        }

        /// <summary>
        /// 窗口2选择事件
        /// </summary>
        private void panel_review2_Click(object sender, EventArgs e)
        {
            // Same pattern with m_selectPanel 2; only panel2 is painted while the red values are
            // set.
            m_selectPanel = 2;
            panel1.BorderStyle = BorderStyle.None;
            panel2.BorderStyle = BorderStyle.FixedSingle;
            panel3.BorderStyle = BorderStyle.None;
            panel4.BorderStyle = BorderStyle.None;
            panelBorderColor = Color.Red;
            wigth = 2;
            panel2.Invalidate();
            panel2.Update();
            panelBorderColor = Color.Black;
            wigth = 0;
            panel1.Invalidate();
            panel1.Update();
            panel4.Invalidate();
            panel4.Update();
            panel3.Invalidate();
            panel3.Update();
        }

        /// <summary>
        /// 窗口3选择事件
        /// </summary>
        private void panel_review3_Click(object sender, EventArgs e)
        {
            // Same pattern with m_selectPanel 3 for panel3.
            m_selectPanel = 3;
            panel1.BorderStyle = BorderStyle.None;
            panel2.BorderStyle = BorderStyle.None;
            panel3.BorderStyle = BorderStyle.FixedSingle;
            panel4.BorderStyle = BorderStyle.None;
            panelBorderColor = Color.Red;
            wigth = 2;
            panel3.Invalidate();
            panel3.Update();
            panelBorderColor = Color.Black;
            wigth = 0;
            panel1.Invalidate();
            panel1.Update();
            panel2.Invalidate();
            panel2.Update();
            panel4.Invalidate();
            panel4.Update();
        }

        /// <summary>
        /// 窗口4选择事件
        /// </summary>
        private void panel_review4_Click(object sender, EventArgs e)
        {
            // Same pattern with m_selectPanel 4 for panel4.
            m_selectPanel = 4;
            panel1.BorderStyle = BorderStyle.None;
            panel2.BorderStyle = BorderStyle.None;
            panel3.BorderStyle = BorderStyle.None;
            panel4.BorderStyle = BorderStyle.FixedSingle;
            panelBorderColor = Color.Red;
            wigth = 2;
            panel4.Invalidate();
            panel4.Update();
            panelBorderColor = Color.Black;
            wigth = 0;
            panel1.Invalidate();
            panel1.Update();
            panel2.Invalidate();
            panel2.Update();
            panel3.Invalidate();
            panel3.Update();
        }

        /// <summary>
        /// 窗口5选择事件
        /// </summary>
        private void panel_review5_Click(object sender, EventArgs e)
        {
            // No border is drawn for the large panel. In grid mode this value maps to
            // panel_review5, which has no instance then, so the audio button finds no match and
            // changes nothing.
            m_selectPanel = 5;
        }

        /// <summary>
        /// 声音开关处理
        /// </summary>
        private void button_sound_Click(object sender, EventArgs e)
        {
            // With live view off, the button only returns to its Audio On state.
            if (!m_previewIsStarted)
            {
                m_bopenSound = false;
                button_sound.Text = "Audio On";
                return;
            }

            // Single-channel mode uses the only instance. If its startPreview failed, the list is
            // empty and neither branch below runs, because m_previewNum of 1 also fails the grid
            // test.
            if (1 == m_previewNum && m_listPreviewInstance.Count > 0)
            {
                if (!m_bopenSound)
                {
                    // A false return from openPreviewSound or closePreviewSound leaves the flag
                    // and button text as they were.
                    if (!m_listPreviewInstance[0].openPreviewSound())
                    {
                        return;
                    }
                    m_bopenSound = true;
                    button_sound.Text = "Audio Off";
                }
                else
                {
                    if (!m_listPreviewInstance[0].closePreviewSound())
                    {
                        return;
                    }
                    m_bopenSound = false;
                    button_sound.Text = "Audio On";
                }
            }
            else if (m_previewNum > 1 && m_previewNum <= 4)
            {
                // Maps the selection number to its panel. A value of 0, meaning nothing clicked
                // since the last start, returns, as does any value outside 1 to 5.
                Panel setSelectPanel = panel_review5;
                if (0 == m_selectPanel)
                {
                    return; // 没有选择任何窗口
                }
                else if (1 == m_selectPanel)
                {
                    setSelectPanel = panel_review1;
                }
                else if (2 == m_selectPanel)
                {
                    setSelectPanel = panel_review2;
                }
                else if (3 == m_selectPanel)
                {
                    setSelectPanel = panel_review3;
                }
                else if (4 == m_selectPanel)
                {
                    setSelectPanel = panel_review4;
                }
                else if (5 == m_selectPanel)
                {
                    setSelectPanel = panel_review5;
                }
                else
                {
                    return;
                }

                if (!m_bopenSound) //未开启声音状态
                {
                    for (int i = 0; i < m_listPreviewInstance.Count; i++)
                    {
                        // The instance is found by comparing its stored handle value with the
                        // panel's current handle; a panel whose startPreview failed has no
                        // instance, so the press changes nothing.
                        if (m_listPreviewInstance[i].m_previewWnd == (int)setSelectPanel.Handle)
                        {
                            if (!m_listPreviewInstance[i].openPreviewSound())
                            {
                                return;
                            }
                            m_bopenSound = true;
                            button_sound.Text = "Audio Off";
                        }
                    }
                }
                else //已开启声音状态
                {
                    for (int i = 0; i < m_listPreviewInstance.Count; i++)
                    {
                        // Closing also goes by the currently selected panel, not by the panel
                        // where audio was opened.
                        if (m_listPreviewInstance[i].m_previewWnd == (int)setSelectPanel.Handle)
                        {
                            if (!m_listPreviewInstance[i].closePreviewSound())
                            {
                                return;
                            }
                            m_bopenSound = false;
                            button_sound.Text = "Audio On";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 窗口1边框绘制事件
        /// </summary>
        private void panel1_Paint(object sender, PaintEventArgs e)
        {
            // Draws all four sides with panelBorderColor and wigth as they are at paint time.
            // Because both are reset right after the selected wrapper repaints, any later repaint
            // of that wrapper uses black and 0.
            ControlPaint.DrawBorder(e.Graphics, panel1.ClientRectangle,
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //左线
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //上线
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //右线
            panelBorderColor, wigth, ButtonBorderStyle.Solid);  //下线
        }

        /// <summary>
        /// 窗口2边框绘制事件
        /// </summary>
        private void panel2_Paint(object sender, PaintEventArgs e)
        {
            // Same border drawing as panel1_Paint, for panel2.
            ControlPaint.DrawBorder(e.Graphics, panel2.ClientRectangle,
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //左线
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //上线
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //右线
            panelBorderColor, wigth, ButtonBorderStyle.Solid);  //下线
        }

        /// <summary>
        /// 窗口3边框绘制事件
        /// </summary>
        private void panel3_Paint(object sender, PaintEventArgs e)
        {
            // Same border drawing for panel3.
            ControlPaint.DrawBorder(e.Graphics, panel3.ClientRectangle,
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //左线
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //上线
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //右线
            panelBorderColor, wigth, ButtonBorderStyle.Solid);  //下线
        }

        /// <summary>
        /// 窗口4边框绘制事件
        /// </summary>
        private void panel4_Paint(object sender, PaintEventArgs e)
        {
            // Same border drawing for panel4.
            ControlPaint.DrawBorder(e.Graphics, panel4.ClientRectangle,
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //左线
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //上线
            panelBorderColor, wigth, ButtonBorderStyle.Solid,   //右线
            panelBorderColor, wigth, ButtonBorderStyle.Solid);  //下线
        }

        /// <summary>
        /// 语音按钮开关
        /// </summary>
        private void button_voicetalk_Click(object sender, EventArgs e)
        {
            // Toggles one voice-talk session on the selected channel of the selected device, kept
            // in m_voicetalkInstance until it is stopped.
            string result;
            string deviceSerial = "";
            int sensorId = -1;

            int tmpNum = 0;
            if (!m_bVoiceTalkIsStarted)
            {
                // 须先获取设备serial,否则无法获取sensorID
                deviceSerial = deviceList.selectDeviceSerial.getDeviceSerial();
                m_listPanel.Clear();
                List<string> channelStringList = null;
                deviceList.deviceCamera.getSelectChannelList(ref channelStringList);
                channelStringList.Sort();

                if ("" == deviceSerial)
                {
                    result = "Device serial not exist, start voicetalk failed!";
                    sdkdemo.printLogInfo(result);
                    return;
                }

                // 实例化语音对讲，只能一路
                tmpNum = channelStringList.Count;

                // Exactly one channel is accepted. Two or more log the maximum message and none
                // logs the select message, both before any instance is created.
                if (tmpNum > 1)
                {
                    result = "A maximum of 1 channel can be selected!";
                    sdkdemo.printLogInfo(result);
                    return;
                }
                else if (tmpNum < 1)
                {
                    result = "Please select at least one channel!";
                    sdkdemo.printLogInfo(result);
                    return;
                }

                // 语音对讲，开始对讲
                m_voicetalkInstance = new VoioceTalkInstance();
                // int.Parse throws on a channel string that is not a whole number; the live-view
                // start loop parses channels the same way.
                sensorId = int.Parse(channelStringList[0]);
                // If the start fails, m_voicetalkInstance holds the new object but the flag stays
                // false, so the next press starts over with a fresh instance.
                if (!m_voicetalkInstance.startVoiceTalk(deviceSerial, sensorId))
                {
                    return;
                }

                // As with live view, the device and channel lists are closed while the session
                // runs and reopened when it stops.
                m_bVoiceTalkIsStarted = true;

                // 关闭设备列表
                deviceList.closeDeviceSource();

                // 关闭设备通道列表
                deviceList.deviceCamera.closeChannelSource();

                button_voicetalk.Text = "Stop Voice Talk";
            }
            else
            {
                // On a failed stop, the instance and flag are kept, so the button stays in its
                // stop state and the next press retries stopVoiceTalk.
                if (!m_voicetalkInstance.stopVoiceTalk())
                {
                    return;
                }
                m_voicetalkInstance = null;
                m_bVoiceTalkIsStarted = false;
                // 加载设备列表
                deviceList.openDeviceSource();
                // 加载预览配置
                deviceList.deviceCamera.openChannelSource();
                button_voicetalk.Text = "Start Voice Talk";
            }
        }

        /// <summary>
        /// On every change, the search view is cleared, and the typed text becomes
        /// deviceList.m_DeviceSerial. That serial is then shown in the search view's and
        /// deviceList's serial displays, with the search view reinitialised between the two. Last,
        /// it is copied to deviceCamera.
        /// </summary>
        private void dev_serial_input_TextChanged(object sender, EventArgs e)
        {
            deviceList.searchVideo.searchVideoClear();
            deviceList.m_DeviceSerial = dev_serial_input.Text;
            deviceList.searchVideo.selectDeviceSerial.showDeviceSerial(deviceList.m_DeviceSerial);
            deviceList.searchVideo.setInitParam();
            deviceList.selectDeviceSerial.showDeviceSerial(deviceList.m_DeviceSerial);
            deviceList.deviceCamera.m_strDevSerial = deviceList.m_DeviceSerial;
        }

        /// <summary>
        /// 清理所有正在使用的资源
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only when called with disposing true; with false,
            // only the base class runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 创建并布局界面控件
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox_preview = new GroupBox();
            this.button_voicetalk = new Button();
            this.panel_review5 = new Panel();
            this.panel4 = new Panel();
            this.panel_review4 = new Panel();
            this.label4 = new Label();
            this.panel3 = new Panel();
            this.panel_review3 = new Panel();
            this.label5 = new Label();
            this.panel2 = new Panel();
            this.panel_review2 = new Panel();
            this.label3 = new Label();
            this.panel1 = new Panel();
            this.panel_review1 = new Panel();
            this.label2 = new Label();
            this.comboBox_SaveStream = new ComboBox();
            this.label_savePriviewFile = new Label();
            this.button_sound = new Button();
            this.textVideoKey = new TextBox();
            this.label1 = new Label();
            this.button_start_preview = new Button();
            this.groupBox_PreConfig = new GroupBox();
            this.dev_serial_label = new Label();
            this.dev_serial_input = new TextBox();
            this.groupBox_preview.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel_review4.SuspendLayout();
            this.panel3.SuspendLayout();
            this.panel_review3.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel_review2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.panel_review1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox_preview
            // 
            this.groupBox_preview.Controls.Add(this.button_voicetalk);
            this.groupBox_preview.Controls.Add(this.panel4);
            this.groupBox_preview.Controls.Add(this.panel3);
            this.groupBox_preview.Controls.Add(this.panel2);
            this.groupBox_preview.Controls.Add(this.panel1);
            this.groupBox_preview.Controls.Add(this.comboBox_SaveStream);
            this.groupBox_preview.Controls.Add(this.label_savePriviewFile);
            this.groupBox_preview.Controls.Add(this.button_sound);
            this.groupBox_preview.Controls.Add(this.textVideoKey);
            this.groupBox_preview.Controls.Add(this.label1);
            this.groupBox_preview.Controls.Add(this.button_start_preview);
            this.groupBox_preview.Location = new Point(548, 3);
            this.groupBox_preview.Name = "groupBox_preview";
            this.groupBox_preview.Size = new Size(509, 282);
            this.groupBox_preview.TabIndex = 3;
            this.groupBox_preview.TabStop = false;
            // 
            // button_voicetalk
            // 
            this.button_voicetalk.Location = new Point(349, 240);
            this.button_voicetalk.Name = "button_voicetalk";
            this.button_voicetalk.Size = new Size(157, 23);
            this.button_voicetalk.TabIndex = 40;
            this.button_voicetalk.Text = "Start Voice Talk";
            this.button_voicetalk.UseVisualStyleBackColor = true;
            this.button_voicetalk.Click += new EventHandler(this.button_voicetalk_Click);
            // 
            // panel_review5
            // 
            this.panel_review5.Location = new Point(548, 14);
            this.panel_review5.Name = "panel_review5";
            this.panel_review5.Size = new Size(341, 268);
            this.panel_review5.TabIndex = 18;
            this.panel_review5.Click += new EventHandler(this.panel_review5_Click);
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.panel_review4);
            this.panel4.Location = new Point(171, 143);
            this.panel4.Name = "panel4";
            this.panel4.Size = new Size(170, 134);
            this.panel4.TabIndex = 39;
            this.panel4.Paint += new PaintEventHandler(this.panel4_Paint);
            // 
            // panel_review4
            // 
            this.panel_review4.Controls.Add(this.label4);
            this.panel_review4.Location = new Point(2, 2);
            this.panel_review4.Name = "panel_review4";
            this.panel_review4.Size = new Size(164, 128);
            this.panel_review4.TabIndex = 17;
            this.panel_review4.Click += new EventHandler(this.panel_review4_Click);
            this.panel_review4.DoubleClick += new EventHandler(this.panel_review4_DoubleClick);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new Font("SimSun", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.label4.Location = new Point(2, 1);
            this.label4.Name = "label4";
            this.label4.Size = new Size(15, 15);
            this.label4.TabIndex = 2;
            this.label4.Text = "4";
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.panel_review3);
            this.panel3.Location = new Point(1, 143);
            this.panel3.Name = "panel3";
            this.panel3.Size = new Size(170, 134);
            this.panel3.TabIndex = 38;
            this.panel3.Paint += new PaintEventHandler(this.panel3_Paint);
            // 
            // panel_review3
            // 
            this.panel_review3.Controls.Add(this.label5);
            this.panel_review3.Location = new Point(2, 2);
            this.panel_review3.Name = "panel_review3";
            this.panel_review3.Size = new Size(164, 128);
            this.panel_review3.TabIndex = 17;
            this.panel_review3.Click += new EventHandler(this.panel_review3_Click);
            this.panel_review3.DoubleClick += new EventHandler(this.panel_review3_DoubleClick);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new Font("SimSun", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.label5.Location = new Point(1, 2);
            this.label5.Name = "label5";
            this.label5.Size = new Size(15, 15);
            this.label5.TabIndex = 3;
            this.label5.Text = "3";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.panel_review2);
            this.panel2.Location = new Point(171, 9);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(170, 134);
            this.panel2.TabIndex = 37;
            this.panel2.Paint += new PaintEventHandler(this.panel2_Paint);
            // 
            // panel_review2
            // 
            this.panel_review2.Controls.Add(this.label3);
            this.panel_review2.Location = new Point(2, 2);
            this.panel_review2.Name = "panel_review2";
            this.panel_review2.Size = new Size(164, 128);
            this.panel_review2.TabIndex = 17;
            this.panel_review2.Click += new EventHandler(this.panel_review2_Click);
            this.panel_review2.DoubleClick += new EventHandler(this.panel_review2_DoubleClick);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new Font("SimSun", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.label3.Location = new Point(2, 1);
            this.label3.Name = "label3";
            this.label3.Size = new Size(15, 15);
            this.label3.TabIndex = 1;
            this.label3.Text = "2";
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.panel_review1);
            this.panel1.Location = new Point(1, 9);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(170, 134);
            this.panel1.TabIndex = 36;
            this.panel1.Paint += new PaintEventHandler(this.panel1_Paint);
            // 
            // panel_review1
            // 
            this.panel_review1.Controls.Add(this.label2);
            this.panel_review1.Location = new Point(2, 2);
            this.panel_review1.Name = "panel_review1";
            this.panel_review1.Size = new Size(164, 128);
            this.panel_review1.TabIndex = 16;
            this.panel_review1.Click += new EventHandler(this.panel_review1_Click);
            this.panel_review1.DoubleClick += new EventHandler(this.panel_review1_DoubleClick);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new Font("SimSun", 11.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.label2.Location = new Point(1, 1);
            this.label2.Name = "label2";
            this.label2.Size = new Size(15, 15);
            this.label2.TabIndex = 1;
            this.label2.Text = "1";
            // 
            // comboBox_SaveStream
            // 
            this.comboBox_SaveStream.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBox_SaveStream.Font = new Font("NSimSun", 10.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.comboBox_SaveStream.FormattingEnabled = true;
            this.comboBox_SaveStream.Items.AddRange(new object[] {
            "Yes",
            "No"});
            this.comboBox_SaveStream.Location = new Point(436, 86);
            this.comboBox_SaveStream.Name = "comboBox_SaveStream";
            this.comboBox_SaveStream.Size = new Size(70, 22);
            this.comboBox_SaveStream.TabIndex = 35;
            // 
            // label_savePriviewFile
            // 
            this.label_savePriviewFile.AutoSize = true;
            this.label_savePriviewFile.Font = new Font("SimSun", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.label_savePriviewFile.Location = new Point(347, 91);
            this.label_savePriviewFile.Name = "label_savePriviewFile";
            this.label_savePriviewFile.Size = new Size(83, 12);
            this.label_savePriviewFile.TabIndex = 34;
            this.label_savePriviewFile.Text = "Save To File:";
            // 
            // button_sound
            // 
            this.button_sound.Location = new Point(349, 191);
            this.button_sound.Name = "button_sound";
            this.button_sound.Size = new Size(157, 23);
            this.button_sound.TabIndex = 33;
            this.button_sound.Text = "Audio On";
            this.button_sound.UseVisualStyleBackColor = true;
            this.button_sound.Click += new EventHandler(this.button_sound_Click);
            // 
            // textVideoKey
            // 
            this.textVideoKey.Location = new Point(438, 36);
            this.textVideoKey.Name = "textVideoKey";
            this.textVideoKey.Size = new Size(68, 21);
            this.textVideoKey.TabIndex = 15;
            this.textVideoKey.UseSystemPasswordChar = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("SimSun", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(134)));
            this.label1.Location = new Point(347, 39);
            this.label1.Name = "label1";
            this.label1.Size = new Size(95, 12);
            this.label1.TabIndex = 14;
            this.label1.Text = "Encryption Key:";
            // 
            // button_start_preview
            // 
            this.button_start_preview.CausesValidation = false;
            this.button_start_preview.DialogResult = DialogResult.Cancel;
            this.button_start_preview.Location = new Point(349, 138);
            this.button_start_preview.Name = "button_start_preview";
            this.button_start_preview.Size = new Size(157, 23);
            this.button_start_preview.TabIndex = 0;
            this.button_start_preview.Text = "Start Live View";
            this.button_start_preview.UseVisualStyleBackColor = true;
            this.button_start_preview.Click += new EventHandler(this.button_start_preview_Click);
            // 
            // groupBox_PreConfig
            // 
            this.groupBox_PreConfig.Location = new Point(4, 39);
            this.groupBox_PreConfig.Name = "groupBox_PreConfig";
            this.groupBox_PreConfig.Size = new Size(538, 246);
            this.groupBox_PreConfig.TabIndex = 4;
            this.groupBox_PreConfig.TabStop = false;
            // 
            // dev_serial_label
            // 
            this.dev_serial_label.AutoSize = true;
            this.dev_serial_label.Location = new Point(7, 17);
            this.dev_serial_label.Name = "dev_serial_label";
            this.dev_serial_label.Size = new Size(125, 12);
            this.dev_serial_label.TabIndex = 6;
            this.dev_serial_label.Text = "Device serial number";
            // 
            // dev_serial_input
            // 
            this.dev_serial_input.Location = new Point(138, 15);
            this.dev_serial_input.Name = "dev_serial_input";
            this.dev_serial_input.Size = new Size(143, 21);
            this.dev_serial_input.TabIndex = 5;
            this.dev_serial_input.TextChanged += new EventHandler(this.dev_serial_input_TextChanged);
            // 
            // Preview
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.ControlLightLight;
            this.Controls.Add(this.dev_serial_label);
            this.Controls.Add(this.panel_review5);
            this.Controls.Add(this.dev_serial_input);
            this.Controls.Add(this.groupBox_PreConfig);
            this.Controls.Add(this.groupBox_preview);
            this.Name = "Preview";
            this.Size = new Size(1060, 300);
            this.Load += new EventHandler(this.Preview_Load);
            this.groupBox_preview.ResumeLayout(false);
            this.groupBox_preview.PerformLayout();
            this.panel4.ResumeLayout(false);
            this.panel_review4.ResumeLayout(false);
            this.panel_review4.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel_review3.ResumeLayout(false);
            this.panel_review3.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel_review2.ResumeLayout(false);
            this.panel_review2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel_review1.ResumeLayout(false);
            this.panel_review1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
