using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AvigilonDotNet;


namespace DemoApp
{
    /// <summary>
    /// Tab for querying events of the checked types within a start/end time range.
    /// </summary>
    public class QueryEventTypesTab : QueryEventTimeTab
    {
        public QueryEventTypesTab()
        {
            this.Text = GetText();

            Label lblTypes = new Label();
            lblTypes.Text = "Event types: ";
            lblTypes.AutoSize = true;
            lblTypes.Location = new System.Drawing.Point(10, 130);
            this.Controls.Add(lblTypes);

            m_eventTypes = new EnumListSelector<EventType>(new List<EventType> { EventType.Unknown });
            m_eventTypes.Location = new System.Drawing.Point(200, 120);
            m_eventTypes.Size = new System.Drawing.Size(400, 75);
            this.Controls.Add(m_eventTypes);
        }

        public static new string GetText()
        {
            return "Event Types";
        }

        public List<EventType> EventTypes
        {
            get { return m_eventTypes.Selection; }
        }

        private EnumListSelector<EventType> m_eventTypes;

    }

}
