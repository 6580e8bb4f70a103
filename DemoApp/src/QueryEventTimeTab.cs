using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AvigilonDotNet;


namespace DemoApp
{
    /// <summary>
    /// Tab for querying events within a start/end time range, optionally including linked events.
    /// The types and categories tabs build on it.
    /// </summary>
    public class QueryEventTimeTab : TabPage
    {
        public QueryEventTimeTab()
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

            Label lblIncLinked = new Label();
            lblIncLinked.Text = "Incl linked events: ";
            lblIncLinked.AutoSize = true;
            lblIncLinked.Location = new System.Drawing.Point(10, 90);
            this.Controls.Add(lblIncLinked);

            m_inclLinkedEvents = new System.Windows.Forms.CheckBox();
            m_inclLinkedEvents.Location = new System.Drawing.Point(200, 90);
            m_inclLinkedEvents.Checked = false;
            this.Controls.Add(m_inclLinkedEvents);
        }

        public static string GetText()
        {
            return "Event Time";
        }

        public DateTime StartDateTime
        {
            get { return m_startDtPicker.Value; }
        }
        public DateTime EndDateTime
        {
            get { return m_endDtPicker.Value; }
        }

        public bool InclLinkedEvents
        {
            get { return m_inclLinkedEvents.Checked; }
        }

        private System.Windows.Forms.DateTimePicker m_startDtPicker;
        private System.Windows.Forms.DateTimePicker m_endDtPicker;
        private System.Windows.Forms.CheckBox m_inclLinkedEvents;

    }

}
