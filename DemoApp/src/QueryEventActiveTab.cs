/*
 * Builds a tab page captioned "Active" with no input controls; the static GetText supplies that
 * caption, so callers can read it without creating the tab.
 */
using System.Windows.Forms;
using System.Net.Sockets;
using AvigilonDotNet;


namespace DemoApp
{
    public class QueryEventActiveTab : TabPage
    {
        public QueryEventActiveTab()
        {
            this.Text = GetText();
        }

        public static new string GetText()
        {
            return "Active";
        }
    }

}
