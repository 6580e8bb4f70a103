using System.Drawing;
using System.Windows.Forms;

namespace DalviMex.pubilc
{
    /// <summary>
    /// Shows the serial of the device the panels work on; the serial is set by the device list, not typed here.
    /// </summary>
    public class SelectDeviceSerial : UserControl
    {
        private Label label1;
        private TextBox textDeviceSerial;

        public SelectDeviceSerial()
        {
            InitializeComponent();
        }

        public void clearText()
        {
            textDeviceSerial.Clear();
        }

        public void showDeviceSerial(string strDeviceSerial)
        {
            textDeviceSerial.Text = strDeviceSerial;
        }

        public string getDeviceSerial()
        {
            return textDeviceSerial.Text;
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.textDeviceSerial = new TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 6);
            this.label1.Name = "label1";
            this.label1.Text = "Device Serial:";
            // 
            // textDeviceSerial
            // 
            this.textDeviceSerial.Location = new Point(90, 3);
            this.textDeviceSerial.Name = "textDeviceSerial";
            this.textDeviceSerial.ReadOnly = true;
            this.textDeviceSerial.Size = new Size(150, 21);
            // 
            // SelectDeviceSerial
            // 
            this.Controls.Add(this.label1);
            this.Controls.Add(this.textDeviceSerial);
            this.Name = "SelectDeviceSerial";
            this.Size = new Size(245, 28);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
