/*
 * Builds the "Text Transactions" tab page, which gathers a start time, an end time and a
 * space-separated list of text source ids. The constructor creates and places the controls, and
 * each property reads its control's current value when accessed. The id list is built differently
 * from the device id lists on the other tabs: empty pieces are kept rather than removed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Sockets;
using AvigilonDotNet;


namespace DemoApp
{
    public class QueryTextTransactionsTab : TabPage
    {
        public QueryTextTransactionsTab()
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

            Label lblTextSourceId = new Label();
            // The ids row sits at y 130 like the device id rows elsewhere, leaving the y 90 row
            // unused.
            lblTextSourceId.Text = "textSourceIds (space seperated): ";
            lblTextSourceId.AutoSize = true;
            lblTextSourceId.Location = new System.Drawing.Point(10, 130);
            this.Controls.Add(lblTextSourceId);

            m_textSourceIdEdit = new System.Windows.Forms.TextBox();
            m_textSourceIdEdit.Location = new System.Drawing.Point(200, 130);
            m_textSourceIdEdit.Width = 400;
            this.Controls.Add(m_textSourceIdEdit);
        }

        public static new string GetText()
        {
            return "Text Transactions";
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
        /// Splits the text on single spaces and adds every piece, empty ones included. For example
        /// "a  b" yields ["a", "", "b"], and blank text yields a list holding one empty string, so
        /// callers receive those empty entries as ids.
        /// </summary>
        public List<string> TextSourceIds
        {
            get
            {
                List<string> textSrcs = new List<string>();
                string[] strArray = m_textSourceIdEdit.Text.Split(' ');
                foreach (string str in strArray)
                {
                        textSrcs.Add(str);
                }
                return textSrcs;
            }
        }
    
        private System.Windows.Forms.DateTimePicker m_startDtPicker;
        private System.Windows.Forms.DateTimePicker m_endDtPicker;
        private System.Windows.Forms.TextBox m_textSourceIdEdit;

    }

}
