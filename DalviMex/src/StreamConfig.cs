using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DalviMex
{
    /// <summary>
    /// Stream mode setting (P2P or direct) that is applied to the SDK before a stream starts.
    /// </summary>
    public class StreamConfig : UserControl
    {
        private Label label1;
        private ComboBox cmbStreamMode;

        public StreamConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the selected stream mode; the combo index is the mode (0 P2P, 1 direct).
        /// </summary>
        public void setConfigParam()
        {
            ZaldaVo_STREAM_MODE struMode = new ZaldaVo_STREAM_MODE();
            struMode.iMode = cmbStreamMode.SelectedIndex;
            IntPtr ptrMode = Marshal.AllocHGlobal(Marshal.SizeOf(struMode));
            Marshal.StructureToPtr(struMode, ptrMode, false);
            if (!GarleTia.ZaldaVo_SetLocalConfig(ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_STREAM_MODE, ptrMode))
            {
                sdkdemo.printLogInfo("ZaldaVo_SetLocalConfig failed[ZaldaVo_LOCAL_CFG_TYPE_STREAM_MODE]! Error code = " + GarleTia.ZaldaVo_GetLastError());
            }
            Marshal.FreeHGlobal(ptrMode);
        }

        /// <summary>
        /// Shows the stream mode the SDK holds.
        /// </summary>
        public void showConfigParam()
        {
            IntPtr ptrMode;
            if (GarleTia.ZaldaVo_GetLocalConfig(out ptrMode, ZaldaVo_LOCAL_CFG_TYPE.ZaldaVo_LOCAL_CFG_TYPE_STREAM_MODE))
            {
                ZaldaVo_STREAM_MODE struMode = (ZaldaVo_STREAM_MODE)Marshal.PtrToStructure(ptrMode, typeof(ZaldaVo_STREAM_MODE));
                if (struMode.iMode >= 0 && struMode.iMode < cmbStreamMode.Items.Count)
                {
                    cmbStreamMode.SelectedIndex = struMode.iMode;
                }
                GarleTia.ZaldaVo_FreeBuf(ptrMode);
            }
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.cmbStreamMode = new ComboBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 6);
            this.label1.Name = "label1";
            this.label1.Text = "Stream Mode:";
            // 
            // cmbStreamMode
            // 
            this.cmbStreamMode.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbStreamMode.Items.AddRange(new object[] {
            "P2P",
            "Direct"});
            this.cmbStreamMode.Location = new Point(90, 3);
            this.cmbStreamMode.Name = "cmbStreamMode";
            this.cmbStreamMode.Size = new Size(80, 20);
            this.cmbStreamMode.SelectedIndex = 0;
            // 
            // StreamConfig
            // 
            this.Controls.Add(this.label1);
            this.Controls.Add(this.cmbStreamMode);
            this.Name = "StreamConfig";
            this.Size = new Size(180, 28);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
