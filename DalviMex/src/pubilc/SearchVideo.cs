using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace DalviMex.pubilc
{
    /// <summary>
    /// Searches the records of one device channel and lets the user check up to four of them for playback, or take one
    /// over as the download range.
    /// </summary>
    public class SearchVideo : UserControl
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// The callback and the files it collects are static, so the delegate stays alive while the SDK may call it.
        /// </summary>
        private static SearchFileCallBack fnSEARCH_CB_Func = new SearchFileCallBack(searchFileCB);
        private static List<SearchFileListItem> m_searchFileList = new List<SearchFileListItem>();
        private static ManualResetEvent m_searchEnd = new ManualResetEvent(false);

        public SelectDeviceSerial selectDeviceSerial;
        public DownloadTime downloadTime;

        private Label label1;
        private Label label2;
        private Label label3;
        private NumericUpDown numChannelNo;
        private DateTimePicker dateTimeStart;
        private DateTimePicker dateTimeStop;
        private Button btnSearch;
        private Button btnDownloadTime;
        private ListView listRecord;
        private ColumnHeader no;
        private ColumnHeader start_time;
        private ColumnHeader end_time;

        public SearchVideo()
        {
            InitializeComponent();
            downloadTime = new DownloadTime();
            setInitParam();
        }

        public void searchVideoClear()
        {
            listRecord.Items.Clear();
        }

        public void setDownloadEnable(bool bEnable)
        {
            btnDownloadTime.Enabled = bEnable;
        }

        /// <summary>
        /// Resets the channel and the search range (the last hour) for a newly chosen device.
        /// </summary>
        public void setInitParam()
        {
            numChannelNo.Value = 1;
            dateTimeStop.Value = DateTime.Now;
            dateTimeStart.Value = dateTimeStop.Value.AddHours(-1);
        }

        public void getDeviceChannelNo(ref int iChannelNo)
        {
            iChannelNo = (int)numChannelNo.Value;
        }

        /// <summary>
        /// The checked records, in list order; an empty list when none is checked.
        /// </summary>
        public void getSelectPlaybackTimeList(ref List<PlaybackTime> playbackTimeList)
        {
            playbackTimeList = new List<PlaybackTime>();
            foreach (ListViewItem item in listRecord.CheckedItems)
            {
                playbackTimeList.Add(new PlaybackTime { startTime = item.SubItems[1].Text, endTime = item.SubItems[2].Text });
            }
        }

        public void lockSearchVideoResource()
        {
            setSearchVideoResource(false);
        }

        public void unlockSearchVideoResource()
        {
            setSearchVideoResource(true);
        }

        private void setSearchVideoResource(bool bEnable)
        {
            numChannelNo.Enabled = bEnable;
            dateTimeStart.Enabled = bEnable;
            dateTimeStop.Enabled = bEnable;
            btnSearch.Enabled = bEnable;
            listRecord.Enabled = bEnable;
        }

        /// <summary>
        /// Type 20 carries a JSON file list; 21 ends the search and 22 reports that it failed.
        /// </summary>
        private static void searchFileCB(int iSearchHandle, int iType, IntPtr pData, int iLen, IntPtr pUser)
        {
            if (20 == iType && iLen > 0)
            {
                byte[] buf = new byte[iLen];
                Marshal.Copy(pData, buf, 0, iLen);
                SearchFileRoot root = JsonConvert.DeserializeObject<SearchFileRoot>(Encoding.ASCII.GetString(buf));
                if (root != null && root.FileList != null)
                {
                    lock (m_searchFileList)
                    {
                        m_searchFileList.AddRange(root.FileList);
                    }
                }
            }
            else if (21 == iType || 22 == iType)
            {
                m_searchEnd.Set();
            }
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            string szDevSerial = selectDeviceSerial.getDeviceSerial();
            if (string.IsNullOrEmpty(szDevSerial))
            {
                sdkdemo.printLogInfo("The device serial is empty! Please select a device.");
                return;
            }
            listRecord.Items.Clear();
            lock (m_searchFileList)
            {
                m_searchFileList.Clear();
            }
            m_searchEnd.Reset();

            ZaldaVo_SEARCH_PARAM searchParam = new ZaldaVo_SEARCH_PARAM();
            searchParam.iChannelNo = (int)numChannelNo.Value;
            searchParam.szStartTime = dateTimeStart.Value.ToString(TimeFormat);
            searchParam.szStopTime = dateTimeStop.Value.ToString(TimeFormat);
            searchParam.iRecordType = 0;
            searchParam.pCallBack = fnSEARCH_CB_Func;
            int iSearchHandle = GarleTia.ZaldaVo_StartSearchFile(szDevSerial, ref searchParam, IntPtr.Zero);
            if (-1 == iSearchHandle)
            {
                sdkdemo.printLogInfo("ZaldaVo_StartSearchFile failed. error code = " + GarleTia.ZaldaVo_GetLastError());
                return;
            }
            if (!m_searchEnd.WaitOne(10000))
            {
                sdkdemo.printLogInfo("Record search timed out!");
            }
            if (!GarleTia.ZaldaVo_StopSearchFile(iSearchHandle))
            {
                sdkdemo.printLogInfo("ZaldaVo_StopSearchFile failed. error code = " + GarleTia.ZaldaVo_GetLastError());
            }

            lock (m_searchFileList)
            {
                for (int i = 0; i < m_searchFileList.Count; i++)
                {
                    ListViewItem item = new ListViewItem();
                    item.SubItems.Add(m_searchFileList[i].StartTime);
                    item.SubItems.Add(m_searchFileList[i].EndTime);
                    listRecord.Items.Add(item);
                }
                sdkdemo.printLogInfo("Search record succ. Files = " + m_searchFileList.Count);
            }
        }

        /// <summary>
        /// A fifth checked record is unchecked again, since playback shows at most four.
        /// </summary>
        private void listRecord_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            if (e.Item.Checked && listRecord.CheckedItems.Count > 4)
            {
                e.Item.Checked = false;
                sdkdemo.printLogInfo("A maximum of 4 records can be selected!");
            }
        }

        private void btnDownloadTime_Click(object sender, EventArgs e)
        {
            if (listRecord.CheckedItems.Count != 1)
            {
                sdkdemo.printLogInfo("Please check one record!");
                return;
            }
            downloadTime.setDownloadTime(listRecord.CheckedItems[0].SubItems[1].Text, listRecord.CheckedItems[0].SubItems[2].Text);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.selectDeviceSerial = new SelectDeviceSerial();
            this.numChannelNo = new NumericUpDown();
            this.dateTimeStart = new DateTimePicker();
            this.dateTimeStop = new DateTimePicker();
            this.btnSearch = new Button();
            this.btnDownloadTime = new Button();
            this.listRecord = new ListView();
            this.no = new ColumnHeader();
            this.start_time = new ColumnHeader();
            this.end_time = new ColumnHeader();
            this.SuspendLayout();
            // 
            // selectDeviceSerial
            // 
            this.selectDeviceSerial.Location = new Point(3, 3);
            this.selectDeviceSerial.Name = "selectDeviceSerial";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(270, 9);
            this.label1.Name = "label1";
            this.label1.Text = "Channel No:";
            // 
            // numChannelNo
            // 
            this.numChannelNo.Location = new Point(350, 6);
            this.numChannelNo.Maximum = 256;
            this.numChannelNo.Minimum = 1;
            this.numChannelNo.Name = "numChannelNo";
            this.numChannelNo.Size = new Size(60, 21);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(6, 40);
            this.label2.Name = "label2";
            this.label2.Text = "Start:";
            // 
            // dateTimeStart
            // 
            this.dateTimeStart.CustomFormat = TimeFormat;
            this.dateTimeStart.Format = DateTimePickerFormat.Custom;
            this.dateTimeStart.Location = new Point(50, 36);
            this.dateTimeStart.Name = "dateTimeStart";
            this.dateTimeStart.Size = new Size(180, 21);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(270, 40);
            this.label3.Name = "label3";
            this.label3.Text = "Stop:";
            // 
            // dateTimeStop
            // 
            this.dateTimeStop.CustomFormat = TimeFormat;
            this.dateTimeStop.Format = DateTimePickerFormat.Custom;
            this.dateTimeStop.Location = new Point(310, 36);
            this.dateTimeStop.Name = "dateTimeStop";
            this.dateTimeStop.Size = new Size(180, 21);
            // 
            // btnSearch
            // 
            this.btnSearch.Location = new Point(6, 66);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new Size(120, 23);
            this.btnSearch.Text = "Search";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new EventHandler(this.btnSearch_Click);
            // 
            // btnDownloadTime
            // 
            this.btnDownloadTime.Location = new Point(140, 66);
            this.btnDownloadTime.Name = "btnDownloadTime";
            this.btnDownloadTime.Size = new Size(160, 23);
            this.btnDownloadTime.Text = "Use As Download Time";
            this.btnDownloadTime.UseVisualStyleBackColor = true;
            this.btnDownloadTime.Click += new EventHandler(this.btnDownloadTime_Click);
            // 
            // listRecord
            // 
            this.listRecord.CheckBoxes = true;
            this.listRecord.Columns.AddRange(new ColumnHeader[] {
            this.no,
            this.start_time,
            this.end_time});
            this.listRecord.FullRowSelect = true;
            this.listRecord.GridLines = true;
            this.listRecord.Location = new Point(6, 95);
            this.listRecord.Name = "listRecord";
            this.listRecord.Size = new Size(520, 160);
            this.listRecord.View = View.Details;
            this.listRecord.ItemChecked += new ItemCheckedEventHandler(this.listRecord_ItemChecked);
            // 
            // no
            // 
            this.no.Text = "";
            this.no.Width = 20;
            // 
            // start_time
            // 
            this.start_time.Text = "Start Time";
            this.start_time.Width = 200;
            // 
            // end_time
            // 
            this.end_time.Text = "End Time";
            this.end_time.Width = 200;
            // 
            // SearchVideo
            // 
            this.Controls.Add(this.selectDeviceSerial);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.numChannelNo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dateTimeStart);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.dateTimeStop);
            this.Controls.Add(this.btnSearch);
            this.Controls.Add(this.btnDownloadTime);
            this.Controls.Add(this.listRecord);
            this.Location = new Point(3, 14);
            this.Name = "SearchVideo";
            this.Size = new Size(530, 258);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
