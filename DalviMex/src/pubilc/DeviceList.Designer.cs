namespace DalviMex.pubilc
{
    partial class DeviceList
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.dev_serial_label = new System.Windows.Forms.Label();
            this.dev_serial_input = new System.Windows.Forms.TextBox();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnDeleteDevice = new System.Windows.Forms.Button();
            this.button_refresh_device = new System.Windows.Forms.Button();
            this.checkDevice = new System.Windows.Forms.CheckBox();
            this.listSecDevice = new System.Windows.Forms.ListView();
            this.no = new System.Windows.Forms.ColumnHeader();
            this.device_name = new System.Windows.Forms.ColumnHeader();
            this.device_serial = new System.Windows.Forms.ColumnHeader();
            this.device_type = new System.Windows.Forms.ColumnHeader();
            this.device_version = new System.Windows.Forms.ColumnHeader();
            this.main_category = new System.Windows.Forms.ColumnHeader();
            this.sub_category = new System.Windows.Forms.ColumnHeader();
            this.online_status = new System.Windows.Forms.ColumnHeader();
            this.is_subscribed = new System.Windows.Forms.ColumnHeader();
            this.add_time = new System.Windows.Forms.ColumnHeader();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPage2.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.dev_serial_label);
            this.tabPage2.Controls.Add(this.dev_serial_input);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(1037, 183);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Operate by Device Serial";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // dev_serial_label
            // 
            this.dev_serial_label.AutoSize = true;
            this.dev_serial_label.Location = new System.Drawing.Point(357, 54);
            this.dev_serial_label.Name = "dev_serial_label";
            this.dev_serial_label.Size = new System.Drawing.Size(125, 12);
            this.dev_serial_label.TabIndex = 4;
            this.dev_serial_label.Text = "Device serial number";
            this.dev_serial_label.Click += new System.EventHandler(this.dev_serial_label_Click);
            // 
            // dev_serial_input
            // 
            this.dev_serial_input.Location = new System.Drawing.Point(505, 51);
            this.dev_serial_input.Name = "dev_serial_input";
            this.dev_serial_input.Size = new System.Drawing.Size(143, 21);
            this.dev_serial_input.TabIndex = 3;
            this.dev_serial_input.TextChanged += new System.EventHandler(this.dev_serial_input_TextChanged);
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.groupBox1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(1037, 183);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Device List";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnDeleteDevice);
            this.groupBox1.Controls.Add(this.button_refresh_device);
            this.groupBox1.Controls.Add(this.checkDevice);
            this.groupBox1.Controls.Add(this.listSecDevice);
            this.groupBox1.Location = new System.Drawing.Point(0, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(1031, 171);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Device List";
            // 
            // btnDeleteDevice
            // 
            this.btnDeleteDevice.Location = new System.Drawing.Point(772, 3);
            this.btnDeleteDevice.Name = "btnDeleteDevice";
            this.btnDeleteDevice.Size = new System.Drawing.Size(102, 23);
            this.btnDeleteDevice.TabIndex = 9;
            this.btnDeleteDevice.Text = "Delete Device";
            this.btnDeleteDevice.UseVisualStyleBackColor = true;
            this.btnDeleteDevice.Click += new System.EventHandler(this.btnDeleteDevice_Click);
            // 
            // button_refresh_device
            // 
            this.button_refresh_device.Location = new System.Drawing.Point(893, 3);
            this.button_refresh_device.Name = "button_refresh_device";
            this.button_refresh_device.Size = new System.Drawing.Size(132, 23);
            this.button_refresh_device.TabIndex = 8;
            this.button_refresh_device.Text = "Refresh Device List";
            this.button_refresh_device.UseVisualStyleBackColor = true;
            this.button_refresh_device.Click += new System.EventHandler(this.button_refresh_device_Click);
            // 
            // checkDevice
            // 
            this.checkDevice.AutoSize = true;
            this.checkDevice.Enabled = false;
            this.checkDevice.Location = new System.Drawing.Point(6, 41);
            this.checkDevice.Name = "checkDevice";
            this.checkDevice.Size = new System.Drawing.Size(15, 14);
            this.checkDevice.TabIndex = 6;
            this.checkDevice.UseVisualStyleBackColor = true;
            this.checkDevice.Visible = false;
            // 
            // listSecDevice
            // 
            this.listSecDevice.CheckBoxes = true;
            this.listSecDevice.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.no,
            this.device_name,
            this.device_serial,
            this.device_type,
            this.device_version,
            this.main_category,
            this.sub_category,
            this.online_status,
            this.is_subscribed,
            this.add_time});
            this.listSecDevice.FullRowSelect = true;
            this.listSecDevice.GridLines = true;
            this.listSecDevice.Location = new System.Drawing.Point(3, 32);
            this.listSecDevice.MultiSelect = false;
            this.listSecDevice.Name = "listSecDevice";
            this.listSecDevice.Size = new System.Drawing.Size(1022, 133);
            this.listSecDevice.TabIndex = 3;
            this.listSecDevice.UseCompatibleStateImageBehavior = false;
            this.listSecDevice.View = System.Windows.Forms.View.Details;
            this.listSecDevice.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listSecDevice_ItemChecked);
            // 
            // no
            // 
            this.no.Text = "";
            this.no.Width = 20;
            // 
            // device_name
            // 
            this.device_name.Text = "Device Name";
            this.device_name.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.device_name.Width = 150;
            // 
            // device_serial
            // 
            this.device_serial.Text = "Device Serial";
            this.device_serial.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.device_serial.Width = 120;
            // 
            // device_type
            // 
            this.device_type.Text = "Device Model";
            this.device_type.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.device_type.Width = 100;
            // 
            // device_version
            // 
            this.device_version.Text = "Device Version";
            this.device_version.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.device_version.Width = 120;
            // 
            // main_category
            // 
            this.main_category.Text = "Major Type";
            this.main_category.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.main_category.Width = 90;
            // 
            // sub_category
            // 
            this.sub_category.Text = "Minor Type";
            this.sub_category.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.sub_category.Width = 90;
            // 
            // online_status
            // 
            this.online_status.Text = "Online Status";
            this.online_status.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.online_status.Width = 90;
            // 
            // is_subscribed
            // 
            this.is_subscribed.Text = "Subscribed";
            this.is_subscribed.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.is_subscribed.Width = 123;
            // 
            // add_time
            // 
            this.add_time.Text = "Added Time";
            this.add_time.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.add_time.Width = 140;
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPage1);
            this.tabControl.Controls.Add(this.tabPage2);
            this.tabControl.Location = new System.Drawing.Point(12, 3);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(1045, 209);
            this.tabControl.TabIndex = 10;
            // 
            // DeviceList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabControl);
            this.Name = "DeviceList";
            this.Size = new System.Drawing.Size(1060, 213);
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPage1.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Label dev_serial_label;
        private System.Windows.Forms.TextBox dev_serial_input;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnDeleteDevice;
        private System.Windows.Forms.Button button_refresh_device;
        private System.Windows.Forms.CheckBox checkDevice;
        private System.Windows.Forms.ListView listSecDevice;
        private System.Windows.Forms.ColumnHeader no;
        private System.Windows.Forms.ColumnHeader device_name;
        private System.Windows.Forms.ColumnHeader device_serial;
        private System.Windows.Forms.ColumnHeader device_type;
        private System.Windows.Forms.ColumnHeader device_version;
        private System.Windows.Forms.ColumnHeader main_category;
        private System.Windows.Forms.ColumnHeader sub_category;
        private System.Windows.Forms.ColumnHeader online_status;
        private System.Windows.Forms.ColumnHeader is_subscribed;
        private System.Windows.Forms.ColumnHeader add_time;
        private System.Windows.Forms.TabControl tabControl;
    }
}
