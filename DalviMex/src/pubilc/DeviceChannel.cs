/*
 * Lists a device's channels in a checkbox ListView and tracks the checked channel numbers, at most
 * four. A refresh clears the selection and fetches channel info through DeviceMgr on a background
 * thread. It then fills the rows on the UI thread through Invoke and stores the fetched list,
 * which maps row indexes to channel numbers. Callers get the selection list object itself by
 * reference, not a copy.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using System.Threading;

namespace DalviMex.pubilc
{
    public class DeviceChannel : UserControl
    {

        /// <summary>
        /// Rows are added in this list's order, so a row's Index also indexes this list.
        /// </summary>
        List<DeviceCamera> m_listDeviceChannel = new List<DeviceCamera>();
        public string m_strDevSerial = string.Empty;
        /// <summary>
        /// Delegate type used with Invoke so that the rows are filled on the UI thread.
        /// </summary>
        private delegate void RefreshDeviceChannelList(ref List<DeviceCamera> listDeviceChannel);
        private RefreshDeviceChannelList m_refreshDeviceChannelList;
        List<string> m_SelectChannelList = new List<string>();

        private IContainer components = null;
        private GroupBox groupBox_PreConfig;
        private CheckBox checkAll;
        private ListView listSecDeviceChannel;
        private ColumnHeader columnHeader1;
        private ColumnHeader device_serial;
        private ColumnHeader channel_no;
        private ColumnHeader channel_name;
        private ColumnHeader status;
        private Button button_refresh_channel;

        public DeviceChannel()
        {
            InitializeComponent();
        }

        public void clearItems()
        {
            this.listSecDeviceChannel.Items.Clear();
        }

        /// <summary>
        /// Hands out the internal list, so later changes to it are visible to the caller.
        /// </summary>
        public void getChannelList(ref List<DeviceCamera> listDeviceChannel)
        {
            listDeviceChannel = m_listDeviceChannel;
        }

        public string getSelectChannel()
        {
            return "";
        }

        /// <summary>
        /// Same object as m_SelectChannelList; sorting it elsewhere reorders this control's
        /// selection.
        /// </summary>
        public void getSelectChannelList(ref List<string> ChannelList)
        {
            ChannelList = m_SelectChannelList;
        }

        private void addChannelList(ref List<DeviceCamera> listDeviceChannel)
        {
            listSecDeviceChannel.BeginUpdate();
            for (int i = 0; i < listDeviceChannel.Count; i++)
            {
                // The item's own text sits in the blank first column, which shows the checkbox;
                // the subitems fill the serial, number and name columns.
                ListViewItem itemSecDevChannel = new ListViewItem();
                itemSecDevChannel.SubItems.Add(listDeviceChannel[i].deviceSerial);
                itemSecDevChannel.SubItems.Add(listDeviceChannel[i].channelNo.ToString());
                itemSecDevChannel.SubItems.Add(listDeviceChannel[i].channelName);
                listSecDeviceChannel.Items.Insert(listSecDeviceChannel.Items.Count, itemSecDevChannel);
            }
            listSecDeviceChannel.EndUpdate();
        }

        /// <summary>
        /// Clears the selection and rows before the fetch, so old checks do not outlive a refresh.
        /// </summary>
        public void deviceChannelRefresh(string strDevSerial)
        {
            m_strDevSerial = strDevSerial;
            m_SelectChannelList.Clear();
            this.listSecDeviceChannel.Items.Clear();
            m_refreshDeviceChannelList = updateDeviceChannelList;
            refreshDeviceChannelList();
        }

        private void updateDeviceChannelList(ref List<DeviceCamera> listDeviceChannel)
        {
            listSecDeviceChannel.Items.Clear();
            if (listDeviceChannel.Count == 0)
            {
                return;
            }
            addChannelList(ref listDeviceChannel);
        }

        private void refreshDeviceChannelList()
        {
            // Background thread so the fetch does not block the UI and does not keep the process
            // alive on exit.
            Thread getSecDevicceChannelInfoThread = new Thread(refreshDeviceChannelThread);
            getSecDevicceChannelInfoThread.IsBackground = true;
            getSecDevicceChannelInfoThread.Start();
        }

        private void refreshDeviceChannelThread()
        {
            Control.CheckForIllegalCrossThreadCalls = false;
            List<DeviceCamera> listDeviceChannel = new List<DeviceCamera>();
            // On failure, returns without touching the rows or the stored list.
            if (!DeviceMgr.getDeviceChannelInfo(m_strDevSerial, ref listDeviceChannel))
            {
                return;
            }
            string strLogStart = "Get device[" + m_strDevSerial + "] channels success!";
            sdkdemo.printLogInfo(strLogStart);
            if (listDeviceChannel.Count == 0)
            {
                sdkdemo.printLogInfo("Device channel not exist!");
            }

            // Invoke needs a window handle; without one the rows are not filled, but the list is
            // still stored.
            if (this.IsHandleCreated)
            {
                this.Invoke(m_refreshDeviceChannelList, listDeviceChannel);
            }
            this.m_listDeviceChannel = listDeviceChannel;
        }


        /// <summary>
        /// Keeps m_SelectChannelList in step with the checkboxes. With four numbers held, checking
        /// a fifth row unchecks it and logs a message. Unchecking removes the row's number only if
        /// it is held.
        /// </summary>
        private void listSecDeviceChannel_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            string strChannelNo;
            int iChannelNo;
            string strInfo;
            
            if (e.Item.Checked)
            {
                e.Item.Selected = e.Item.Checked;

                if (m_SelectChannelList.Count >= 4)
                {
                    e.Item.Checked = false;
                    strInfo = "A maximum of 4 channels can be selected!";
                    sdkdemo.printLogInfo(strInfo);
                    return;
                }
                iChannelNo = m_listDeviceChannel[e.Item.Index].channelNo;
                strChannelNo = iChannelNo.ToString();
                m_SelectChannelList.Add(strChannelNo);
                
            }
            else
            {
                if (m_SelectChannelList.Count == 0)
                {
                    return;
                }

                iChannelNo = m_listDeviceChannel[e.Item.Index].channelNo;
                string str_temp = iChannelNo.ToString();
                if (m_SelectChannelList.Contains(str_temp))
                {
                    m_SelectChannelList.Remove(str_temp);
                }
            }
        }

        private void button_refresh_channel_Click(object sender, EventArgs e)
        {
            string strInfo;
            // Handles both an empty and a null serial.
            if ("" == m_strDevSerial || null == m_strDevSerial)
            {
                strInfo = "Please click to select a device in the device list!";
                sdkdemo.printLogInfo(strInfo);
                return;
            }
            this.deviceChannelRefresh(m_strDevSerial);
        }


        /// <summary>
        /// Disables every input, so the selection stays fixed until openChannelSource is called.
        /// </summary>
        public void closeChannelSource()
        {
            this.checkAll.Enabled = false;
            this.listSecDeviceChannel.Enabled = false;
            this.button_refresh_channel.Enabled = false;
        }

        public void openChannelSource()
        {
            this.checkAll.Enabled = true;
            this.listSecDeviceChannel.Enabled = true;
            this.button_refresh_channel.Enabled = true;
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
            this.checkAll = new System.Windows.Forms.CheckBox();
            this.listSecDeviceChannel = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.device_serial = new System.Windows.Forms.ColumnHeader();
            this.channel_no = new System.Windows.Forms.ColumnHeader();
            this.channel_name = new System.Windows.Forms.ColumnHeader();
            this.status = new System.Windows.Forms.ColumnHeader();
            this.button_refresh_channel = new System.Windows.Forms.Button();
            this.groupBox_PreConfig.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox_PreConfig
            // 
            this.groupBox_PreConfig.Controls.Add(this.checkAll);
            this.groupBox_PreConfig.Controls.Add(this.listSecDeviceChannel);
            this.groupBox_PreConfig.Location = new System.Drawing.Point(3, 29);
            this.groupBox_PreConfig.Name = "groupBox_PreConfig";
            this.groupBox_PreConfig.Size = new System.Drawing.Size(532, 244);
            this.groupBox_PreConfig.TabIndex = 19;
            this.groupBox_PreConfig.TabStop = false;
            this.groupBox_PreConfig.Text = "Channel List";
            // 
            // checkAll
            // 
            this.checkAll.AutoSize = true;
            this.checkAll.Location = new System.Drawing.Point(6, 20);
            this.checkAll.Name = "checkAll";
            this.checkAll.Size = new System.Drawing.Size(15, 14);
            this.checkAll.TabIndex = 13;
            this.checkAll.UseVisualStyleBackColor = true;
            this.checkAll.Visible = false;
            // 
            // listSecDeviceChannel
            // 
            this.listSecDeviceChannel.CheckBoxes = true;
            this.listSecDeviceChannel.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.device_serial,
            this.channel_no,
            this.channel_name});
            this.listSecDeviceChannel.GridLines = true;
            this.listSecDeviceChannel.Location = new System.Drawing.Point(1, 14);
            this.listSecDeviceChannel.MultiSelect = false;
            this.listSecDeviceChannel.Name = "listSecDeviceChannel";
            this.listSecDeviceChannel.Size = new System.Drawing.Size(531, 230);
            this.listSecDeviceChannel.TabIndex = 12;
            this.listSecDeviceChannel.UseCompatibleStateImageBehavior = false;
            this.listSecDeviceChannel.View = System.Windows.Forms.View.Details;
            this.listSecDeviceChannel.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listSecDeviceChannel_ItemChecked);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "";
            this.columnHeader1.Width = 20;
            // 
            // device_serial
            // 
            this.device_serial.Text = "Device Serial";
            this.device_serial.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.device_serial.Width = 160;
            // 
            // channel_no
            // 
            this.channel_no.Text = "Channel NO.";
            this.channel_no.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.channel_no.Width = 80;
            // 
            // channel_name
            // 
            this.channel_name.Text = "Channel Name";
            this.channel_name.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.channel_name.Width = 265;
            // 
            // button_refresh_channel
            // 
            this.button_refresh_channel.Location = new System.Drawing.Point(396, 14);
            this.button_refresh_channel.Name = "button_refresh_channel";
            this.button_refresh_channel.Size = new System.Drawing.Size(139, 23);
            this.button_refresh_channel.TabIndex = 24;
            this.button_refresh_channel.Text = "Refresh Channel List";
            this.button_refresh_channel.UseVisualStyleBackColor = true;
            this.button_refresh_channel.Click += new System.EventHandler(this.button_refresh_channel_Click);
            // 
            // DeviceChannel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.button_refresh_channel);
            this.Controls.Add(this.groupBox_PreConfig);
            this.Name = "DeviceChannel";
            this.Size = new System.Drawing.Size(538, 276);
            this.groupBox_PreConfig.ResumeLayout(false);
            this.groupBox_PreConfig.PerformLayout();
            this.ResumeLayout(false);
        }
    }

}
