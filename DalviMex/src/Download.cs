/*
 * Hosts the controls for downloading a recording from a device to a local folder. Loading the
 * control embeds the device list's video search and download-time panels. Start reads the selected
 * device, channel and time range from those panels and asks the SDK to begin a download, and Stop
 * ends it and closes the output file. Recorded data also arrives in the static downloadDataCB,
 * which reaches the instance through the static download field and writes the data to a file it
 * opens on the first data chunk.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DalviMex
{
    public partial class Download : UserControl
    {
        /// <summary>
        /// The static field keeps the delegate reachable by the garbage collector while native code
        /// may still call it.
        /// </summary>
        private static DownloadCallBack fnDOWNLOAD_CB_Func = new DownloadCallBack(downloadDataCB);
        /// <summary>
        /// Set by each constructor, so the callback always writes through the most recently created
        /// control.
        /// </summary>
        public static Download download;

        private int m_iChannelNo = -1;
        /// <summary>
        /// -1 means no download is running; Stop only acts when this holds a handle.
        /// </summary>
        private int m_iDownloadHandle = -1;
        private StreamConfig streamConfig;
        public pubilc.DeviceList deviceList;

        private string m_StartTime;
        private string m_StopTime;

        private string m_DeviceSerial;

        private string m_SvaePath;

        /// <summary>
        /// Opened by the callback on its first data chunk and closed by Stop.
        /// </summary>
        private Stream m_file = null;
        private BinaryWriter m_bw = null;

        /// <summary>
        /// Holds the last folder chosen with Browse, shared by all instances.
        /// </summary>
        public static class common
        {
            static string path;
            public static string FilePath
            {
                set
                {
                    path = value;
                }
                get
                {
                    return path;
                }
            }
        }
        
        public Download()
        {
            InitializeComponent();
            download = this;
            streamConfig = new StreamConfig();
            deviceList = new pubilc.DeviceList();
        }

        private void Download_Load(object sender, EventArgs e)
        {
            deviceList.searchVideo.Show();
            groupBox_searchVideo.Controls.Clear();
            groupBox_searchVideo.Controls.Add(deviceList.searchVideo);

            deviceList.searchVideo.downloadTime.Show();
            groupBox_downloadTime.Controls.Clear();
            groupBox_downloadTime.Controls.Add(deviceList.searchVideo.downloadTime);

            // Only Start is usable until a download has begun.
            btnDownLoadStart.Enabled = true;
            btnDownLoadStop.Enabled = false;
            // The device list goes below the view, which grows to hold it.
            deviceList.Top = Height;
            Height += deviceList.Height;
            Controls.Add(deviceList);
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.ShowDialog();
            common.FilePath = folderBrowserDialog.SelectedPath;
            textSavePath.Text = common.FilePath;
        }

        private void btnDownLoadStart_Click(object sender, EventArgs e)
        {
            m_DeviceSerial = deviceList.searchVideo.selectDeviceSerial.getDeviceSerial();
            if (string.IsNullOrEmpty(m_DeviceSerial))
            {
                string output = "The device serial is empty! Please select a device.";
                sdkdemo.printLogInfo(output);
                return;
            }

            // Stream settings are applied before the channel and time range are read from the
            // search panel.
            streamConfig.setConfigParam();

            deviceList.searchVideo.getDeviceChannelNo(ref m_iChannelNo);
            deviceList.searchVideo.downloadTime.getDownloadTime(ref m_StartTime, ref m_StopTime);

            ZaldaVo_DOWNLOAD_PARAM downloadParam = new ZaldaVo_DOWNLOAD_PARAM
            { iChannelNo = m_iChannelNo, 
              pDataCallBack = fnDOWNLOAD_CB_Func, 
              szStartTime = m_StartTime, 
              szStopTime = m_StopTime,
              szSafeKey = textVideoKey.Text
            };
            // m_SvaePath is stored before the download starts because the callback reads it when
            // it opens its file.
            m_SvaePath = textSavePath.Text;
            // Date and time parts are appended without padding or separators.
            string szFileName = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + ".mp4";
            downloadParam.szSaveFile = m_SvaePath + "\\GarleTiaRecord\\" + szFileName;
            // The SDK writes to szSaveFile under the GarleTiaRecord subfolder. The callback writes
            // its own copy directly in m_SvaePath.
            m_iDownloadHandle = GarleTia.ZaldaVo_StartDownloadFile(m_DeviceSerial, ref downloadParam, this.Handle);
            // -1 from the SDK means the download did not start, and the buttons stay as they were.
            if (-1 == m_iDownloadHandle)
            {
                string output = "ZaldaVo_StartDownloadFile failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(output);
                return;
            }
            sdkdemo.printLogInfo("Download started succ.");

            btnDownLoadStart.Enabled = false;
            btnDownLoadStop.Enabled = true;
        }

        /// <summary>
        /// Receives SDK events for a download: type 0 carries data, and subtypes 1 and 2 are both
        /// written the same way to the open file, while type 1 events are not acted on. Other
        /// subtypes of type 0 can still cause the file to be created without anything being
        /// written.
        /// </summary>
        public static void downloadDataCB(int iDownloadHandle,int iType,int iSubType,IntPtr pData,int iLen,IntPtr pUser)
        {
            // Data events with no bytes are dropped before any file is created.
            if(iType == 0 && iLen <= 0)
            {
                return;
            }

            //创建文件流   
            if (iType == 0 && download.m_file == null && download.m_bw == null)
            {
                string szFileName = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString() + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString() + ".mp4";
                try
                {
                    // If creating the file throws, m_file and m_bw stay null, so the next data
                    // event tries again with a new name.
                    download.m_file = new FileStream(download.m_SvaePath + "\\" + szFileName, FileMode.Create);
                }
                catch (Exception)
                {
                    // The file cannot be created, so this chunk is not written.
                    return;
                }
                download.m_bw = new BinaryWriter(download.m_file);
            }
            //返回设备数据   
            if (iType == 0 && 1 == iSubType)
            {
                byte[] buf = new byte[iLen];
                Marshal.Copy(pData, buf, 0, iLen);

                //写入文件   
                download.m_bw.Write(buf, 0, iLen);
            }
            else if (iType == 0 && 2 == iSubType)
            {
                byte[] buf = new byte[iLen];
                Marshal.Copy(pData, buf, 0, iLen);

                //写入文件  
                download.m_bw.Write(buf, 0, iLen);
            }
            else if (1 == iType && 15 == iSubType)
            {
                //任意启始偏移对应的帧未找到 
            }
            else if (1 == iType)
            {
                //下载结束
            }
             
        }

        private void btnDownLoadStop_Click(object sender, EventArgs e)
        {
            if (-1 != m_iDownloadHandle)
            {
                // A failed stop is still treated as stopped when the last error is 5, and the file
                // is closed as usual.
                if ( (!GarleTia.ZaldaVo_StopDownloadFile(m_iDownloadHandle)) && (GarleTia.ZaldaVo_GetLastError() != 5) )
                {
                    string output = "ZaldaVo_StopDownloadFile failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                    sdkdemo.printLogInfo(output);
                    return;
                }

                if (download.m_bw != null)
                {
                    download.m_bw.Close();
                }
                if (download.m_file != null)
                {
                    download.m_file.Close();
                }
                // Clearing both makes the callback open a fresh file on the next download's first
                // chunk.
                download.m_bw = null;
                download.m_file = null;
                m_iDownloadHandle = -1;

                sdkdemo.printLogInfo("Download stopped succ.");

                btnDownLoadStart.Enabled = true;
                btnDownLoadStop.Enabled = false;
            }
        }
    }
}
