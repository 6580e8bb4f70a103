/*
 * Provides a Windows Forms view that opens one voice-talk stream transport per selected device
 * channel, streams an audio file over every open transport and stops them all. A start click reads
 * the device serial and the checked channel numbers from the embedded deviceList and creates one
 * VoiceTalkStreamTransportInstance per channel. Instances that start are kept in a static list
 * shared by every view of this type, and the send and stop clicks walk that list. Each instance
 * records its handle, under a lock, in a static map keyed by a number from a static counter.
 * Sending needs a successful start, and stopping sets the handle back to -1.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DalviMex
{
    public class VoiceTalkStreamTransport : UserControl
    {
        /// <summary>
        /// Static, so it holds instances started from any view of this class; stop leaves entries
        /// in place, and a stopped entry is recognised by its handle of -1.
        /// </summary>
        private static List<VoiceTalkStreamTransportInstance> m_listVoiceTalkInstance = new List<VoiceTalkStreamTransportInstance>();
        public pubilc.DeviceList deviceList;
        /// <summary>
        /// Number of channels chosen at the last start click, used as the loop bound there.
        /// </summary>
        private int m_voicetalkNum = 0;

        private IContainer components = null;
        private GroupBox groupBox_PreConfig;
        private Button button_start_voicetalk;
        private Button button_send_stream;
        private Button button_stop_voicetalk;
        private Label dev_serial_label;
        private TextBox dev_serial_input;

        public VoiceTalkStreamTransport()
        {
            InitializeComponent();
            deviceList = new pubilc.DeviceList();
        }

        public void clear()
        {
            dev_serial_input.Clear();
        }
        /// <summary>
        /// Empties the group box, hosts the channel picker inside it, and leaves only the start
        /// button enabled.
        /// </summary>
        private void Voicetalk_Load(object sender, EventArgs e)
        {
            deviceList.deviceCamera.Show();
            groupBox_PreConfig.Controls.Clear();
            groupBox_PreConfig.Controls.Add(deviceList.deviceCamera);
            deviceList.m_bChannel = true;
            // The device list goes below the view, which grows to hold it.
            deviceList.Top = Height;
            Height += deviceList.Height;
            Controls.Add(deviceList);
            button_start_voicetalk.Enabled = true;
            button_stop_voicetalk.Enabled = false;
            button_send_stream.Enabled = false;
        }

        /// <summary>
        /// Checks for a serial and at least one channel, then starts one transport per channel. An
        /// instance whose start fails logs its own error and is left out of the list. The pickers
        /// are locked and the buttons switched even when no start succeeded.
        /// </summary>
        private void button_start_voice_talk_Click(object sender, EventArgs e)
        {
            string strLogInfo;  
            string szDevSerialNo = "";
            int iChannelNo = -1;
            szDevSerialNo = deviceList.selectDeviceSerial.getDeviceSerial();
            List<string> listSelectChannel = null;
            // The list returned is the picker's own selection list, so Sort reorders it in place;
            // the numbers are strings, so "10" sorts before "2".
            deviceList.deviceCamera.getSelectChannelList(ref listSelectChannel);
            listSelectChannel.Sort();
            if ("" == szDevSerialNo)
            {
                strLogInfo = "Device serial not exist, start preview failed!";
                sdkdemo.printLogInfo(strLogInfo);
                return;
            }
            m_voicetalkNum = listSelectChannel.Count;
            if (m_voicetalkNum < 1)
            {
                strLogInfo = "Please select at least one channel!";
                sdkdemo.printLogInfo(strLogInfo);
                return;
            }
            for (int index = 0; index < m_voicetalkNum; ++index)
            {
                // Entries come from channelNo.ToString() in the picker, so they parse back to the
                // same numbers.
                iChannelNo = int.Parse(listSelectChannel[index]);
                VoiceTalkStreamTransportInstance instance = new VoiceTalkStreamTransportInstance();
                if (instance.startVoiceTalkStreamTransport(szDevSerialNo, iChannelNo))
                {
                    m_listVoiceTalkInstance.Add(instance);
                }
            }
            
           
            // Disables the device and channel pickers, so the selection cannot change while
            // transports run.
            deviceList.closeDeviceSource();
            deviceList.deviceCamera.closeChannelSource();
            button_stop_voicetalk.Enabled = true;
            button_send_stream.Enabled = true;
            button_start_voicetalk.Enabled = false;
        }
        private void button_stop_voicetalk_Click(object sender, EventArgs e)
        {
            // Calls stop on every listed instance; one that is already stopped logs a message and
            // returns false.
            for (int index = 0; index < m_listVoiceTalkInstance.Count; ++index)
            {
                m_listVoiceTalkInstance[index].stopVoiceTalkStreamTransport();
            }

            button_start_voicetalk.Enabled = true;
            button_stop_voicetalk.Enabled = false;
            button_send_stream.Enabled = false;
            
        }
        private void button_send_stream_Click(object sender, EventArgs e)
        {
            for (int index = 0; index < m_listVoiceTalkInstance.Count; ++index)
            {
                // Skips stopped instances. Each sendStream call reads its whole file on the UI
                // thread before the next one starts.
                if (m_listVoiceTalkInstance[index].m_iHandle >= 0)
                { m_listVoiceTalkInstance[index].sendStream(); }
                
            }
        }

        /// <summary>
        /// On each edit, clears the search results and passes the new serial to the search view,
        /// both serial displays and the channel picker.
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

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox_PreConfig = new System.Windows.Forms.GroupBox();
            this.button_start_voicetalk = new System.Windows.Forms.Button();
            this.button_send_stream = new System.Windows.Forms.Button();
            this.button_stop_voicetalk = new System.Windows.Forms.Button();
            this.dev_serial_label = new System.Windows.Forms.Label();
            this.dev_serial_input = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // groupBox_PreConfig
            // 
            this.groupBox_PreConfig.Location = new System.Drawing.Point(10, 41);
            this.groupBox_PreConfig.Name = "groupBox_PreConfig";
            this.groupBox_PreConfig.Size = new System.Drawing.Size(681, 222);
            this.groupBox_PreConfig.TabIndex = 7;
            this.groupBox_PreConfig.TabStop = false;
            // 
            // button_start_voicetalk
            // 
            this.button_start_voicetalk.CausesValidation = false;
            this.button_start_voicetalk.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_start_voicetalk.Location = new System.Drawing.Point(780, 13);
            this.button_start_voicetalk.Name = "button_start_voicetalk";
            this.button_start_voicetalk.Size = new System.Drawing.Size(194, 46);
            this.button_start_voicetalk.TabIndex = 8;
            this.button_start_voicetalk.Text = "Start voice talk stream transport";
            this.button_start_voicetalk.UseVisualStyleBackColor = true;
            this.button_start_voicetalk.Click += new System.EventHandler(this.button_start_voice_talk_Click);
            // 
            // button_send_stream
            // 
            this.button_send_stream.Location = new System.Drawing.Point(780, 217);
            this.button_send_stream.Name = "button_send_stream";
            this.button_send_stream.Size = new System.Drawing.Size(194, 46);
            this.button_send_stream.TabIndex = 34;
            this.button_send_stream.Text = "Send Stream";
            this.button_send_stream.UseVisualStyleBackColor = true;
            this.button_send_stream.Click += new System.EventHandler(this.button_send_stream_Click);
            // 
            // button_stop_voicetalk
            // 
            this.button_stop_voicetalk.Location = new System.Drawing.Point(780, 92);
            this.button_stop_voicetalk.Name = "button_stop_voicetalk";
            this.button_stop_voicetalk.Size = new System.Drawing.Size(194, 46);
            this.button_stop_voicetalk.TabIndex = 41;
            this.button_stop_voicetalk.Text = "Stop voice talk stream transport";
            this.button_stop_voicetalk.UseVisualStyleBackColor = true;
            this.button_stop_voicetalk.Click += new System.EventHandler(this.button_stop_voicetalk_Click);
            // 
            // dev_serial_label
            // 
            this.dev_serial_label.AutoSize = true;
            this.dev_serial_label.Location = new System.Drawing.Point(8, 13);
            this.dev_serial_label.Name = "dev_serial_label";
            this.dev_serial_label.Size = new System.Drawing.Size(125, 12);
            this.dev_serial_label.TabIndex = 43;
            this.dev_serial_label.Text = "Device serial number";
            // 
            // dev_serial_input
            // 
            this.dev_serial_input.Location = new System.Drawing.Point(139, 11);
            this.dev_serial_input.Name = "dev_serial_input";
            this.dev_serial_input.Size = new System.Drawing.Size(143, 21);
            this.dev_serial_input.TabIndex = 42;
            this.dev_serial_input.TextChanged += new System.EventHandler(this.dev_serial_input_TextChanged);
            // 
            // VoiceTalkStreamTransport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dev_serial_label);
            this.Controls.Add(this.dev_serial_input);
            this.Controls.Add(this.button_stop_voicetalk);
            this.Controls.Add(this.button_send_stream);
            this.Controls.Add(this.button_start_voicetalk);
            this.Controls.Add(this.groupBox_PreConfig);
            this.Name = "VoiceTalkStreamTransport";
            this.Size = new System.Drawing.Size(1054, 295);
            this.Load += new System.EventHandler(this.Voicetalk_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// One voice-talk stream transport on one channel, identified by the handle that the start
        /// call returns.
        /// </summary>
        public class VoiceTalkStreamTransportInstance
        {
            /// <summary>
            /// Instance number to open handle, shared by all instances; writes take a lock on the
            /// map.
            /// </summary>
            public static Dictionary<int, int> m_handleMap = new Dictionary<int, int>();

            /// <summary>
            /// A single callback delegate placed into the start parameters of every instance.
            /// </summary>
            private static VoiceTalkStreamTransportCallBack fnVOICETALK_CB_Func = fnVoiceTalkMsgCallBack;
            /// <summary>
            /// Incremented by each constructor, so instance numbers start at 1 and differ; for
            /// example, the third instance created gets 3.
            /// </summary>
            private static int m_iInstanceCount = 0;

            /// <summary>
            /// -1 means not started or already stopped; send and stop test for it.
            /// </summary>
            public int m_iHandle = -1;
            public int m_iStreamType = -1;
            public int m_iInstanceNum = -1;

            //构造初始化instace
            public VoiceTalkStreamTransportInstance()
            {
                ++m_iInstanceCount;
                m_iInstanceNum = m_iInstanceCount;
            }

            //对讲异常信息回调
            public static void fnVoiceTalkMsgCallBack(int iVoiceTalkHandle, int iType, int iSubType,
                IntPtr pData, int iLen, IntPtr pUser)
            {
                // Recognises two type/subtype pairs, 1/18 and 0/2, and ignores the rest; the
                // strings it formats stay inside the method.
                if (1 == iType && 18 == iSubType)
                {
                    string str = string.Format("VoiceTalk exception. Error code = "
                        + GarleTia.ZaldaVo_GetLastError());
                }
                else if (iType == 0 && 2 == iSubType)//对讲信息
                {
                    string str = string.Format("VoiceTalk stream resive. size = " + iLen);
                }
            }

            //开启语音对讲流转发
            public bool startVoiceTalkStreamTransport(string szDevSerial, int iChannelNo)
            {
                string strLogInfo;
                ZaldaVo_VOICETALK_STREAMTRANS_PARAM stVoiceTalk = new ZaldaVo_VOICETALK_STREAMTRANS_PARAM();
                stVoiceTalk.pCallBack = fnVOICETALK_CB_Func;
                stVoiceTalk.iChannelNo = iChannelNo;
                int pUser = 1;
                m_iStreamType = -1;
                m_iHandle = GarleTia.ZaldaVo_StartVoiceTalkStreamTransport(szDevSerial, ref stVoiceTalk, (IntPtr)pUser, ref m_iStreamType);
                if (-1 == m_iHandle)
                {
                    strLogInfo = "ZaldaVo_StartVoiceTalkStreamTransport failed. Error code = " 
                        + GarleTia.ZaldaVo_GetLastError() + " szDevSerial = " + szDevSerial;
                    sdkdemo.printLogInfo(strLogInfo);
                    return false;
                }

                // Dictionary.Add throws on a duplicate key, so any old entry for this instance
                // number is removed first.
                lock (m_handleMap)
                {
                    if (m_handleMap.Keys.Contains(m_iInstanceNum))
                    {
                        m_handleMap.Remove(m_iInstanceNum);
                    }
                    m_handleMap.Add(m_iInstanceNum, m_iHandle);
                }

                strLogInfo = "ZaldaVo_StartVoiceTalkStreamTransport start success! VoiceTalk handle =" 
                    + m_iHandle;
                sdkdemo.printLogInfo(strLogInfo);
                return true;
            }

            //关闭语音对讲流转发
            public bool stopVoiceTalkStreamTransport()
            {
                string strLogInfo;
                // A second stop, or a stop before any start, only logs a message and returns
                // false.
                if (-1 == m_iHandle)
                {
                    strLogInfo = "VoiceTalk stream transport has stopped";
                   
                    sdkdemo.printLogInfo(strLogInfo);
                    return false;
                }
                // The map entry is removed before the library stop call, so it is gone even if
                // that call then fails.
                lock (m_handleMap)
                {
                    if (m_handleMap.Keys.Contains(m_iInstanceNum))
                    {
                        m_handleMap.Remove(m_iInstanceNum);
                    }
                }
                strLogInfo = "Stop voicetalk stream transport handle = " + m_iHandle;
                sdkdemo.printLogInfo(strLogInfo);

                if (!GarleTia.ZaldaVo_StopVoiceTalkStreamTransport(m_iHandle))
                {
                    // Error code 5 counts as stopped. On any other error the handle stays set, so
                    // a later stop call tries again.
                    if (GarleTia.ZaldaVo_GetLastError() != 5)
                    {
                        strLogInfo = "ZaldaVo_StopVoiceTalkStreamTransport failed! Error code = "
                            + GarleTia.ZaldaVo_GetLastError();
                        sdkdemo.printLogInfo(strLogInfo);
                        return false;
                    }
                }

                m_iHandle = -1;
                strLogInfo = "Stop voicetalk stream transport success!";
                sdkdemo.printLogInfo(strLogInfo);
                return true;
            }

            /// <summary>
            /// Reads a fixed file in 160-byte blocks and sends each one. ReadBytes returns fewer
            /// bytes at the end, so a 1000-byte file goes out as six 160-byte blocks and one
            /// 40-byte block. A send error of 5 is passed over and the loop goes on. Any other
            /// error ends the send with false.
            /// </summary>
            public bool sendStream()
            {
                string strLogInfo;
                if (-1 == m_iHandle)
                {
                    strLogInfo = "Start voiceTalk stream transport first!";

                    sdkdemo.printLogInfo(strLogInfo);
                    return false;
                }
                strLogInfo = "Send stream handle = " + m_iHandle;
                sdkdemo.printLogInfo(strLogInfo);
                byte[] pBuf = new byte[160];

                try
                {
                    using (BinaryReader fs = new BinaryReader(new FileStream("E:\\G711test", FileMode.Open)))
                    {
                        while (fs.BaseStream.Position < fs.BaseStream.Length) 
                        {
                            pBuf = fs.ReadBytes(160);
                            if (!GarleTia.ZaldaVo_SendVoiceTalkStreamData(m_iHandle, pBuf, pBuf.Length))
                            {
                                if (GarleTia.ZaldaVo_GetLastError() != 5)
                                {
                                    strLogInfo = "ZaldaVo_SendVoiceTalkStreamData failed! Error code = "
                                        + GarleTia.ZaldaVo_GetLastError();
                                    sdkdemo.printLogInfo(strLogInfo);
                                    return false;
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    strLogInfo = "Send stream failed to read audio file: " + ex.Message;
                    sdkdemo.printLogInfo(strLogInfo);
                    return false;
                }
              
                return true;
            }
        }
    }
}
