/*
 * Loads three local settings of the GarleTia SDK into the control when it loads (platform address,
 * ARC ID and key, and log level with path) and writes each back through ZaldaVo_SetLocalConfig
 * when its own Save button is clicked. Each exchange fills a ZaldaVo_* struct, copies it into
 * unmanaged memory from Marshal.AllocHGlobal and passes the pointer with the
 * ZaldaVo_LOCAL_CFG_TYPE value that matches the struct. The Save handlers report success or the
 * SDK error code through sdkdemo.printLogInfo. The log level is stored as 0 to 3 in the order of
 * the combo items CLOSE, DEBUG, WARN, ERROR.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DalviMex
{
    public partial class LocalConfig : UserControl
    {
        public LocalConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the Load event wired in the designer; the three reads are independent, so a
        /// failed call only leaves its own controls untouched.
        /// </summary>
        private void LocalConfig_Load(object sender, EventArgs e)
        {
            ZaldaVo_PLATFORM_ADDR struPlatFormAddr = new ZaldaVo_PLATFORM_ADDR();
            IntPtr ptrPlatFormAddr = Marshal.AllocHGlobal(Marshal.SizeOf(struPlatFormAddr));
            Marshal.StructureToPtr(struPlatFormAddr,ptrPlatFormAddr, true);
            // The SDK call replaces the pointer with a buffer of its own, so only that buffer is
            // read and released with ZaldaVo_FreeBuf.
            if (GarleTia.ZaldaVo_GetLocalConfig(out ptrPlatFormAddr,ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR))
            {
                struPlatFormAddr = (ZaldaVo_PLATFORM_ADDR)Marshal.PtrToStructure(ptrPlatFormAddr, typeof(ZaldaVo_PLATFORM_ADDR));
                // An empty address from the SDK keeps whatever the text box already shows instead
                // of clearing it.
                if (struPlatFormAddr.szAddr.Length != 0)
                {
                    textPlatFormAddr.Text = struPlatFormAddr.szAddr;
                }
                GarleTia.ZaldaVo_FreeBuf(ptrPlatFormAddr);
            }

            ZaldaVo_AK_AUTH struARC = new ZaldaVo_AK_AUTH();
            IntPtr ptrARC = Marshal.AllocHGlobal(Marshal.SizeOf(struARC));
            Marshal.StructureToPtr(struARC, ptrARC, true);
            // Same pattern as the platform address: on success the returned buffer is read as
            // ZaldaVo_AK_AUTH and freed, and on failure the ID and key boxes stay as they were.
            if (GarleTia.ZaldaVo_GetLocalConfig(out ptrARC, ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_AK_AUTH))
            {
                struARC = (ZaldaVo_AK_AUTH)Marshal.PtrToStructure(ptrARC, typeof(ZaldaVo_AK_AUTH));
                // Unlike the address, the ID and key are copied even when empty.
                textARCID.Text = struARC.szAK;
                textARCKey.Text = struARC.szSK;
                GarleTia.ZaldaVo_FreeBuf(ptrARC);
            }

            ZaldaVo_LOG_CONFIG struLog = new ZaldaVo_LOG_CONFIG();
            IntPtr ptrLog = Marshal.AllocHGlobal(Marshal.SizeOf(struLog));
            Marshal.StructureToPtr(struLog, ptrLog, true);
            // This read only yields the marshalled defaults; struLog is replaced from the SDK
            // buffer if the call below succeeds.
            struLog = (ZaldaVo_LOG_CONFIG)Marshal.PtrToStructure(ptrLog, typeof(ZaldaVo_LOG_CONFIG));
            if (GarleTia.ZaldaVo_GetLocalConfig(out ptrLog, ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_LOG))
            {
                struLog = (ZaldaVo_LOG_CONFIG)Marshal.PtrToStructure(ptrLog, typeof(ZaldaVo_LOG_CONFIG));
                // Levels 0 to 3 select the combo item at the same index, e.g. 2 selects WARN; any
                // other value leaves the selection unchanged.
                switch (struLog.iLevel)
                {
                    case 0:
                        cmbLogLevel.SelectedIndex = 0;
                        break;
                    case 1:
                        cmbLogLevel.SelectedIndex = 1;
                        break;
                    case 2:
                        cmbLogLevel.SelectedIndex = 2;
                        break;
                    case 3:
                        cmbLogLevel.SelectedIndex = 3;
                        break;
                }
                textLogPath.Text = struLog.szPath;
                GarleTia.ZaldaVo_FreeBuf(ptrLog);
            }
        }

        /// <summary>
        /// Marshals the typed address into a ZaldaVo_PLATFORM_ADDR and hands it to the SDK; the
        /// text is sent as it stands, so an empty box sets an empty address.
        /// </summary>
        private void btnPlatFormConfig_Click(object sender, EventArgs e)
        {
            ZaldaVo_PLATFORM_ADDR struPlatFormAddr = new ZaldaVo_PLATFORM_ADDR();
            IntPtr ptrPlatFormAddr = Marshal.AllocHGlobal(Marshal.SizeOf(struPlatFormAddr));
            // The field must be set before StructureToPtr, since the SDK only sees the bytes
            // copied at that point.
            struPlatFormAddr.szAddr = this.textPlatFormAddr.Text;
            Marshal.StructureToPtr(struPlatFormAddr, ptrPlatFormAddr, true);
            if (GarleTia.ZaldaVo_SetLocalConfig(ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR, ptrPlatFormAddr)==true)
            {
                string str = "The platfrom config was set succ.";
                sdkdemo.printLogInfo(str);
                return;
            }
            //设置失败，输出错误码
            string strErr = "ZaldaVo_SetLocalConfig failed[ZaldaVo_LOCAL_CFG_TYPE_PLATFORM_ADDR]! Error code = " + GarleTia.ZaldaVo_GetLastError();
            sdkdemo.printLogInfo(strErr);
        }

        /// <summary>
        /// Sends the ID and key boxes together as one ZaldaVo_AK_AUTH, so saving writes both values
        /// even if only one was edited.
        /// </summary>
        private void btnARCConfig_Click(object sender, EventArgs e)
        {
            ZaldaVo_AK_AUTH struARC = new ZaldaVo_AK_AUTH();
            IntPtr ptrARC = Marshal.AllocHGlobal(Marshal.SizeOf(struARC));
            struARC.szAK = this.textARCID.Text;
            struARC.szSK = this.textARCKey.Text;
            Marshal.StructureToPtr(struARC, ptrARC, true);
            if ( GarleTia.ZaldaVo_SetLocalConfig(ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_AK_AUTH, ptrARC) == true)
            {
                string str = "The ARC config was set Succ.";
                sdkdemo.printLogInfo(str);
                return;
            }
            // GetLastError is called straight after the failed set, with no other SDK call in
            // between.
            string strErr = "ZaldaVo_SetLocalConfig failed[ZaldaVo_LOCAL_CFG_TYPE_AK_AUTH]! Error code = " + GarleTia.ZaldaVo_GetLastError();
            sdkdemo.printLogInfo(strErr);
        }

        /// <summary>
        /// Only fills in the path; nothing reaches the SDK until the log Save button is pressed.
        /// Cancelling the dialog leaves both common.FilePath and the text box unchanged.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog FolderBrowser = new FolderBrowserDialog();
            if (FolderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                common.FilePath = FolderBrowser.SelectedPath;
                textLogPath.Text = common.FilePath;
            }
        }

        /// <summary>
        /// Static holder for the last folder picked with Browse; being static it is shared by every
        /// LocalConfig instance, and in this code only btnBrowse_Click writes it.
        /// </summary>
        public static class common
        {
            private static string path;
            public static string FilePath
            {
                get { return path; }
                set { path = value; }
            }
        }
        /// <summary>
        /// Builds a ZaldaVo_LOG_CONFIG from the combo text and the path box and sends it to the
        /// SDK, logging the outcome like the other Save handlers.
        /// </summary>
        private void btnLogConfig_Click(object sender, EventArgs e)
        {
            ZaldaVo_LOG_CONFIG struLog = new ZaldaVo_LOG_CONFIG();
            IntPtr ptrLog = Marshal.AllocHGlobal(Marshal.SizeOf(struLog));
            // Maps by item text, the reverse of the load switch; anything other than CLOSE, DEBUG
            // or WARN falls to 3, so ERROR gives 3 and so does no selection, where Text is empty.
            if("CLOSE" == this.cmbLogLevel.Text)
            {
                struLog.iLevel = 0;
            }
            else if ("DEBUG" == this.cmbLogLevel.Text)
            {
                struLog.iLevel = 1;
            }else if ("WARN" == this.cmbLogLevel.Text)
            {
                struLog.iLevel = 2;
            }else
            {
                struLog.iLevel = 3;
            }
            // The path comes from the text box, so a hand-typed path is saved as well as one
            // picked through Browse.
            struLog.szPath = textLogPath.Text;
            Marshal.StructureToPtr(struLog, ptrLog, true);
            if (GarleTia.ZaldaVo_SetLocalConfig(ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_LOG, ptrLog) == true)
            {
                string str = "The GarleTiaLog config was set Succ.";
                sdkdemo.printLogInfo(str);
                return;
            }
            string strErr = "ZaldaVo_SetLocalConfig failed[ZaldaVo_LOCAL_CFG_TYPE_LOG]! Error code = " + GarleTia.ZaldaVo_GetLastError();
            sdkdemo.printLogInfo(strErr);
        }
    }
}
