/*
 * A dialog for choosing a backup time range, the cameras to back up from one NVR, and whether to
 * delete the oldest data. The constructor subscribes to NVR events and stacks the controls,
 * positioning each one from the Bottom or Right of the control above it. It then fills a two-level
 * tree: device nodes at the root, each adding its own camera children. After the user clicks Ok,
 * the caller reads DeviceIds, StartTime, EndTime and DeleteIfReq, all of which read the controls
 * directly.
 */
using System;
using System.Collections.Generic;

using AvigilonDotNet;
using System.Windows.Forms;


using System.Drawing;


namespace DemoApp
{
    class BackupParamForm : System.Windows.Forms.Form
    {
        public BackupParamForm(INvr nvr)
        {
            m_nvr = nvr;
            // These subscriptions keep the title and the device list up to date while the dialog
            // is open.
            m_nvr.InfoChanged += new AvigilonDotNet.VoidHandler(NvrInfoChanged);
            m_nvr.DeviceListAdd += new AvigilonDotNet.UuidHandler(DeviceListAdd_);

            Label startTimeLabel = new Label();
            startTimeLabel.Text = "Start Time:";
            startTimeLabel.AutoSize = true;
            startTimeLabel.Location = new Point(10, 10);
            this.Controls.Add(startTimeLabel);

            m_startTimePicker = new DateTimePicker();
            m_startTimePicker.Format = DateTimePickerFormat.Custom;
            m_startTimePicker.Location = new Point(150, 10);
            // The custom format shows seconds on a 24-hour clock, so times can be picked to the
            // second.
            m_startTimePicker.CustomFormat = "MMM dd yyyy HH:mm:ss";
            m_startTimePicker.Width = 300;
            this.Controls.Add(m_startTimePicker);

            Label endTimeLabel = new Label();
            endTimeLabel.Text = "End Time:";
            endTimeLabel.AutoSize = true;
            // Each row is placed 10 pixels below the previous control's Bottom, so resizing one
            // control moves everything beneath it.
            endTimeLabel.Location = new Point(10, m_startTimePicker.Bottom + 10);
            this.Controls.Add(endTimeLabel);

            m_endTimePicker = new DateTimePicker();
            m_endTimePicker.Format = DateTimePickerFormat.Custom;
            m_endTimePicker.Location = new Point(150, m_startTimePicker.Bottom + 10);
            m_endTimePicker.CustomFormat = "MMM dd yyyy HH:mm:ss";
            m_endTimePicker.Width = 300;
            this.Controls.Add(m_endTimePicker);

            Label selectLabel = new Label();
            selectLabel.Text = "Select Cameras:";
            selectLabel.AutoSize = true;
            selectLabel.Location = new Point(10, m_endTimePicker.Bottom + 10);
            this.Controls.Add(selectLabel);

            m_cameras = new TreeView();
            m_cameras.Location = new Point(150, m_endTimePicker.Bottom + 10);
            m_cameras.Size = new Size(300, 200);
            // Check boxes on the nodes are what DeviceIds reads to build the selection.
            m_cameras.CheckBoxes = true;
            this.Controls.Add(m_cameras);

            Label deleteLabel = new Label();
            deleteLabel.Text = "Delete oldest (if req):";
            deleteLabel.AutoSize = true;
            deleteLabel.Location = new Point(10, m_cameras.Bottom + 10);
            this.Controls.Add(deleteLabel);


            this.Controls.Add(startTimeLabel);
            m_bDelete = new CheckBox();
            m_bDelete.AutoSize = true;
            m_bDelete.Location = new Point(150, m_cameras.Bottom + 10);
            this.Controls.Add(m_bDelete);

            m_CancelButton = new Button();
            m_CancelButton.Text = "Cancel";
            // Cancel's right edge lines up with the tree's right edge, and Ok is placed 10 pixels
            // to its left below.
            m_CancelButton.Location = new Point(m_cameras.Right - m_CancelButton.Width, deleteLabel.Bottom + 10);
            m_CancelButton.Click += new EventHandler(CancelClick_);
            this.Controls.Add(m_CancelButton);

            m_OkButton = new Button();
            m_OkButton.Text = "Ok";
            m_OkButton.Location = new Point(m_CancelButton.Left - 10 - m_OkButton.Width, deleteLabel.Bottom + 10);
            m_OkButton.Click += new EventHandler(OkClick_);
            this.Controls.Add(m_OkButton);

            // The form size is derived from the layout: the tree spans x 150 to 450, so the form
            // is 470 wide, with 50 pixels of height below the buttons.
            this.Size = new Size(m_cameras.Right + 20, m_CancelButton.Bottom + 50);

            this.Text = "Backup";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // The nodes are added before ExpandAll, so every device present at startup opens with
            // its cameras visible.
            AddAllDevices_();
            UpdateInfo_();
            m_cameras.ExpandAll();
        }
        void NvrInfoChanged()
        {
            UpdateInfo_();
            m_cameras.Refresh();
        }
        void UpdateInfo_()
        {
            this.Text = "Backup " + m_nvr.Name;
        }

        void DeviceListAdd_(string deviceId)
        {
            IDevice device = m_nvr.GetDeviceById(deviceId);
            // Device nodes are keyed by DeviceId, so a device that is already a root node is not
            // added a second time.
            if (device != null && m_cameras.Nodes.Find(deviceId, false).Length == 0)
            {
                BackupNodeDevice node = new BackupNodeDevice(device);
                m_cameras.Nodes.Add(node);
                m_cameras.Refresh();
                // Devices that arrive later missed the ExpandAll in the constructor, so each one
                // is expanded on its own.
                node.ExpandAll();
            }
        }

        void AddAllDevices_()
        {
            // Every device gets a root node, even one with no cameras.
            foreach (IDevice device in m_nvr.Devices)
            {
                BackupNodeDevice node = new BackupNodeDevice(device);
                m_cameras.Nodes.Add(node);
            }
        }

        void OkClick_(Object sender, EventArgs args)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        void CancelClick_(Object sender, EventArgs args)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Walks only the second tree level, so a checked device node adds nothing by itself; only
        /// checked camera nodes count. The result holds each camera node's Name and is empty when
        /// no camera is checked.
        /// </summary>
        public List<string> DeviceIds
        {
            get 
            {
                List<string> deviceIds = new List<string>();
                foreach (TreeNode deviceNode in m_cameras.Nodes)
                {
                    foreach (TreeNode node in deviceNode.Nodes)
                    {
                        if (node.Checked)
                        {
                            deviceIds.Add(node.Name);                            
                        }
                    }
                }
                return deviceIds;
            }
        }

        public DateTime StartTime
        {
            // Returns the picker's value at the time of reading, including the time of day chosen
            // in the custom format.
            get { return m_startTimePicker.Value; }
        }   
        public DateTime EndTime
        {
            get { return m_endTimePicker.Value; }
        }
        public bool DeleteIfReq
        {
            // True when the delete-oldest check box is ticked.
            get { return m_bDelete.Checked; }
        }
      

        INvr m_nvr;

        DateTimePicker m_startTimePicker;
        DateTimePicker m_endTimePicker;
        TreeView m_cameras;
        System.Windows.Forms.CheckBox m_bDelete;

        Button m_OkButton;
        Button m_CancelButton;
    }
}
