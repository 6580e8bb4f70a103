/*
 * Builds the "All" tab page, whose only input is a check box for including linked events;
 * InclLinkedEvents reads the box each time it is accessed, so it always reflects the user's latest
 * choice.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using AvigilonDotNet;


namespace DemoApp
{
    public class QueryEventAllTab : TabPage
    {
        public QueryEventAllTab()
        {
            this.Text = GetText();

            Label lblIncLinked = new Label();
            lblIncLinked.Text = "Incl linked events: ";
            lblIncLinked.AutoSize = true;
            lblIncLinked.Location = new System.Drawing.Point(10, 50);
            this.Controls.Add(lblIncLinked);

            m_inclLinkedEvents = new System.Windows.Forms.CheckBox();
            m_inclLinkedEvents.Location = new System.Drawing.Point(150, 50);
            // InclLinkedEvents therefore reports false until the user ticks the box.
            m_inclLinkedEvents.Checked = false;
            this.Controls.Add(m_inclLinkedEvents);

        }

        public static new string GetText()
        {
            return "All";
        }

        public bool InclLinkedEvents
        {
            get { return m_inclLinkedEvents.Checked; }
        }

        private System.Windows.Forms.CheckBox m_inclLinkedEvents;

    }

}
