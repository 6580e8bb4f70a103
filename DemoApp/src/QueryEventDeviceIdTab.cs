/*
 * Builds a tab page that gathers the inputs for an event query by device: a start and end time, a
 * linked-events check box and a space-separated list of device ids. The constructor creates and
 * places every control, and the read-only properties read those controls' current values on each
 * access, so callers get the form as it stands when they read it. The two times are returned
 * exactly as picked, with no ordering between them enforced here.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;
using AvigilonDotNet;


namespace DemoApp
{
    public class QueryEventDeviceIdTab : TabPage
    {
        public QueryEventDeviceIdTab()
        {
            this.Text = GetText();

            // *** Create controls

            // Create a label (text string) control
            Label lblStart = new Label();
            // Labels sit at x 10 and their inputs at x 200, with rows 40 pixels apart (y 10, 50,
            // 90, 130); a new row needs the same spacing to avoid overlapping its neighbours.
            lblStart.Text = "Start time: ";
            lblStart.AutoSize = true;
            lblStart.Location = new System.Drawing.Point(10, 10);
            this.Controls.Add(lblStart);

            // Create a start date control
            m_startDtPicker = new System.Windows.Forms.DateTimePicker();
            // The custom format includes hours, minutes and seconds so the user can set a time to
            // the second; the default long format shows the date only.
            m_startDtPicker.Format = DateTimePickerFormat.Custom;
            m_startDtPicker.CustomFormat = "MMM dd yyyy HH:mm:ss";
            m_startDtPicker.Location = new System.Drawing.Point(200, 10);
            this.Controls.Add(m_startDtPicker);

            Label lblEnd = new Label();
            lblEnd.Text = "End time: ";
            lblEnd.AutoSize = true;
            lblEnd.Location = new System.Drawing.Point(10, 50);
            this.Controls.Add(lblEnd);

            m_endDtPicker = new System.Windows.Forms.DateTimePicker();
            m_endDtPicker.Format = DateTimePickerFormat.Custom;
            m_endDtPicker.CustomFormat = "MMM dd yyyy HH:mm:ss";
            m_endDtPicker.Location = new System.Drawing.Point(200, 50);
            this.Controls.Add(m_endDtPicker);

            Label lblIncLinked = new Label();
            lblIncLinked.Text = "Incl linked events: ";
            lblIncLinked.AutoSize = true;
            lblIncLinked.Location = new System.Drawing.Point(10, 90);
            this.Controls.Add(lblIncLinked);

            m_inclLinkedEvents = new System.Windows.Forms.CheckBox();
            m_inclLinkedEvents.Location = new System.Drawing.Point(200, 90);
            m_inclLinkedEvents.Checked = false;
            this.Controls.Add(m_inclLinkedEvents);

            Label lblDeviceIds = new Label();
            lblDeviceIds.Text = "DeviceIds (space seperated): ";
            lblDeviceIds.AutoSize = true;
            lblDeviceIds.Location = new System.Drawing.Point(10, 130);
            this.Controls.Add(lblDeviceIds);

            m_deviceIdEdit = new System.Windows.Forms.TextBox();
            m_deviceIdEdit.Location = new System.Drawing.Point(200, 130);
            m_deviceIdEdit.Width = 400;
            this.Controls.Add(m_deviceIdEdit);
        }

        public static new string GetText()
        {
            return "Event Device Id";
        }

        public new DateTime StartDateTime
        {
            get { return m_startDtPicker.Value; }
        }
        public new DateTime EndDateTime
        {
            get { return m_endDtPicker.Value; }
        }

        public bool InclLinkedEvents
        {
            get { return m_inclLinkedEvents.Checked; }
        }

        /// <summary>
        /// Builds a new list on every read by splitting the text on single spaces and dropping the
        /// empty pieces that leading, trailing or repeated spaces produce. For example "12  34 "
        /// splits into "12", "", "34", "" and yields ["12", "34"]; blank text yields an empty list.
        /// Tabs are not separators and stay inside an id, and ids are kept as strings with no
        /// format check or duplicate removal.
        /// </summary>
        public List<string> DeviceIds
        {
            get
            {
                List<string> deviceIds = new List<string>();
                string[] strArray = m_deviceIdEdit.Text.Split(' ');
                foreach(string str in strArray)
                {
                    if (str != "")
                    {
                        deviceIds.Add(str);
                    }
                }
                return deviceIds;
            }
        }

        private System.Windows.Forms.DateTimePicker m_startDtPicker;
        private System.Windows.Forms.DateTimePicker m_endDtPicker;
        private System.Windows.Forms.CheckBox m_inclLinkedEvents;
        private System.Windows.Forms.TextBox m_deviceIdEdit;

    }

}
