using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalviMex.pubilc
{
    /// <summary>
    /// Start and stop time of the range to download, in the SDK's "yyyy-MM-dd HH:mm:ss" form.
    /// </summary>
    public class DownloadTime : UserControl
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private Label label1;
        private Label label2;
        private DateTimePicker dateTimeStart;
        private DateTimePicker dateTimeStop;

        public DownloadTime()
        {
            InitializeComponent();
            dateTimeStop.Value = DateTime.Now;
            dateTimeStart.Value = dateTimeStop.Value.AddMinutes(-10);
        }

        public void getDownloadTime(ref string strStartTime, ref string strStopTime)
        {
            strStartTime = dateTimeStart.Value.ToString(TimeFormat);
            strStopTime = dateTimeStop.Value.ToString(TimeFormat);
        }

        /// <summary>
        /// Takes over a searched record's range.
        /// </summary>
        public void setDownloadTime(string strStartTime, string strStopTime)
        {
            dateTimeStart.Value = DateTime.Parse(strStartTime);
            dateTimeStop.Value = DateTime.Parse(strStopTime);
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.dateTimeStart = new DateTimePicker();
            this.dateTimeStop = new DateTimePicker();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 20);
            this.label1.Name = "label1";
            this.label1.Text = "Start Time:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(3, 50);
            this.label2.Name = "label2";
            this.label2.Text = "Stop Time:";
            // 
            // dateTimeStart
            // 
            this.dateTimeStart.CustomFormat = TimeFormat;
            this.dateTimeStart.Format = DateTimePickerFormat.Custom;
            this.dateTimeStart.Location = new Point(95, 16);
            this.dateTimeStart.Name = "dateTimeStart";
            this.dateTimeStart.Size = new Size(180, 21);
            // 
            // dateTimeStop
            // 
            this.dateTimeStop.CustomFormat = TimeFormat;
            this.dateTimeStop.Format = DateTimePickerFormat.Custom;
            this.dateTimeStop.Location = new Point(95, 46);
            this.dateTimeStop.Name = "dateTimeStop";
            this.dateTimeStop.Size = new Size(180, 21);
            // 
            // DownloadTime
            // 
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dateTimeStart);
            this.Controls.Add(this.dateTimeStop);
            this.Location = new Point(3, 8);
            this.Name = "DownloadTime";
            this.Size = new Size(500, 70);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
