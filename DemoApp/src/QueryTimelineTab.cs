/*
 * Builds the "Timeline" tab page that gathers a start time, an end time, a space-separated list of
 * device ids and a bucket precision for a timeline query. The constructor creates and places the
 * controls and preselects the finest precision; the properties read the controls' current values
 * on each access. Precision comes from a combo box whose items are PrecisionOption values, each
 * pairing a display label with a TimelineEventPrecision, so the user sees readable text while
 * callers receive the enum value.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;
using AvigilonDotNet;


namespace DemoApp
{
    public class QueryTimelineTab : TabPage
    {
        public QueryTimelineTab()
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
            lblDeviceIds.Location = new System.Drawing.Point(10, 130);
            this.Controls.Add(lblDeviceIds);

            m_deviceIdEdit = new System.Windows.Forms.TextBox();
            m_deviceIdEdit.Location = new System.Drawing.Point(200, 130);
            m_deviceIdEdit.Width = 400;
            this.Controls.Add(m_deviceIdEdit);

            Label lblPrecision = new Label();
            lblPrecision.Text = "Precision: ";
            lblPrecision.AutoSize = true;
            lblPrecision.Location = new System.Drawing.Point(10, 160);
            this.Controls.Add(lblPrecision);

            // Items run from finest to coarsest, each bucket ten times the previous, from a tenth
            // of a second up to 1,000,000 seconds; the displayed label comes from
            // PrecisionOption.ToString.
            m_precision = new System.Windows.Forms.ComboBox();
            m_precision.Items.Add(new PrecisionOption("1/10th Second", TimelineEventPrecision.TimelineBucketSizeTenths));
            m_precision.Items.Add(new PrecisionOption("1 Second", TimelineEventPrecision.TimelineBucketSize1));
            m_precision.Items.Add(new PrecisionOption("10 Seconds", TimelineEventPrecision.TimelineBucketSize10));
            m_precision.Items.Add(new PrecisionOption("100 Seconds", TimelineEventPrecision.TimelineBucketSize100));
            m_precision.Items.Add(new PrecisionOption("1,000 Seconds", TimelineEventPrecision.TimelineBucketSize1000));
            m_precision.Items.Add(new PrecisionOption("10,000 Seconds", TimelineEventPrecision.TimelineBucketSize10000));
            m_precision.Items.Add(new PrecisionOption("100,000 Seconds", TimelineEventPrecision.TimelineBucketSize100000));
            m_precision.Items.Add(new PrecisionOption("1,000,000 Seconds", TimelineEventPrecision.TimelineBucketSize1000000));
            m_precision.AutoSize = true;
            m_precision.Location = new System.Drawing.Point(200, 160);
            // Selecting the first item here means Precision has an item to unbox from the start;
            // with no selection SelectedItem would be null and the cast to the struct would throw.
            m_precision.SelectedIndex = 0;
            this.Controls.Add(m_precision);
        }

        public static new string GetText()
        {
            return "Timeline";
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
        /// Splits on single spaces and drops empty pieces, so "5  6 " yields ["5", "6"] and blank
        /// text yields an empty list; a new list is built on every read.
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

        /// <summary>
        /// Unboxes the selected PrecisionOption and returns its enum value; the cast only succeeds
        /// because every item added to the combo box is a PrecisionOption.
        /// </summary>
        public TimelineEventPrecision Precision
        {
            get
            {
                return ((PrecisionOption)m_precision.SelectedItem).Precision;
            }
        }

        /// <summary>
        /// Pairs a combo box label with its precision value; the combo box calls ToString to draw
        /// each item, so the label text is what the user sees.
        /// </summary>
        private struct PrecisionOption
        {
            public PrecisionOption(string label, TimelineEventPrecision precision)
            {
                m_label = label;
                m_precision = precision;
            }

            new public TimelineEventPrecision Precision { get { return m_precision; } }

            public override string ToString()
            {
                return m_label;
            }

            private string m_label;
            private TimelineEventPrecision m_precision;
        }

        private System.Windows.Forms.DateTimePicker m_startDtPicker;
        private System.Windows.Forms.DateTimePicker m_endDtPicker;
        private System.Windows.Forms.TextBox m_deviceIdEdit;
        private System.Windows.Forms.ComboBox m_precision;

    }

}
