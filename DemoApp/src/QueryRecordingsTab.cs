/*
 * Builds the "Recordings" tab page that gathers a start time, an end time and a space-separated
 * list of device ids for a recordings query. The constructor creates and places the controls, and
 * the properties return the controls' current values on each access, so callers see the form as it
 * is when they read it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;
using AvigilonDotNet;


namespace DemoApp
{
    public class QueryRecordingsTab : TabPage
    {
        public QueryRecordingsTab()
        {
            this.Text = GetText();

            // *** Create controls

            // Create a label (text string) control
            Label lblStart = new Label();
            lblStart.Text = "Start time: ";
            lblStart.AutoSize = true;
            lblStart.Location = new System.Drawing.Point(10, 10);
            this.Controls.Add(lblStart);

            // Create a start date control
            m_startDtPicker = new System.Windows.Forms.DateTimePicker();
            m_startDtPicker.Format = DateTimePickerFormat.Custom;
            // Showing seconds in the picker lets the user choose the query boundaries to the
            // second rather than just the date.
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

            Label lblDeviceIds = new Label();
            lblDeviceIds.Text = "DeviceIds (space seperated): ";
            lblDeviceIds.AutoSize = true;
            // The device id row sits at y 130, the same place as on the event device id tab, which
            // leaves the y 90 row empty on this tab.
            lblDeviceIds.Location = new System.Drawing.Point(10, 130);
            this.Controls.Add(lblDeviceIds);

            m_deviceIdEdit = new System.Windows.Forms.TextBox();
            m_deviceIdEdit.Location = new System.Drawing.Point(200, 130);
            m_deviceIdEdit.Width = 400;
            this.Controls.Add(m_deviceIdEdit);
        }

        public static new string GetText()
        {
            return "Recordings";
        }

        public new DateTime StartDateTime
        {
            get { return m_startDtPicker.Value; }
        }
        public new DateTime EndDateTime
        {
            get { return m_endDtPicker.Value; }
        }

        /// <summary>
        /// Splits the text on single spaces and keeps only non-empty pieces, so " 7 8" yields ["7",
        /// "8"] and blank text yields an empty list; a fresh list is built on every read, so
        /// changing it does not affect the text box.
        /// </summary>
        public List<string> DeviceIds
        {
            get
            {
                List<string> deviceIds = new List<string>();
                string[] strArray = m_deviceIdEdit.Text.Split(' ');
                foreach (string str in strArray)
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
        private System.Windows.Forms.TextBox m_deviceIdEdit;

    }

}
