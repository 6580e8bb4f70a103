using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AvigilonDotNet;


namespace DemoApp
{
    /// <summary>
    /// Tab for querying events of the checked categories within a start/end time range; the event
    /// types checked on the right are filtered out of the result.
    /// </summary>
    public class QueryEventCategoriesTab : QueryEventTimeTab
    {
        public QueryEventCategoriesTab()
        {
            this.Text = GetText();

            Label lblCategories = new Label();
            lblCategories.Text = "Categories / filtered types: ";
            lblCategories.AutoSize = true;
            lblCategories.Location = new System.Drawing.Point(10, 130);
            this.Controls.Add(lblCategories);

            m_eventCategories = new EnumListSelector<EventCategory>(new List<EventCategory> { EventCategory.Unknown });
            m_eventCategories.Location = new System.Drawing.Point(200, 120);
            m_eventCategories.Size = new System.Drawing.Size(195, 75);
            this.Controls.Add(m_eventCategories);

            m_filteredEventTypes = new EnumListSelector<EventType>(new List<EventType> { EventType.Unknown });
            m_filteredEventTypes.Location = new System.Drawing.Point(405, 120);
            m_filteredEventTypes.Size = new System.Drawing.Size(195, 75);
            this.Controls.Add(m_filteredEventTypes);
        }

        public static new string GetText()
        {
            return "Event Categories";
        }

        public List<EventCategory> EventCategories
        {
            get { return m_eventCategories.Selection; }
        }

        public List<EventType> FilteredEventTypes
        {
            get { return m_filteredEventTypes.Selection; }
        }

        private EnumListSelector<EventCategory> m_eventCategories;
        private EnumListSelector<EventType> m_filteredEventTypes;

    }

}
