using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace DemoApp
{
  /// <summary>
  /// Base form for the info windows: a two column list of the object's public properties, read again
  /// on every RefreshContents.
  /// </summary>
  public class InfoForm : Form
  {
    public InfoForm( Object theObj )
    {
      m_theObj = theObj;
      Size = new Size( 400, 300 );

      m_listView = new ListView();
      m_listView.View = View.Details;
      m_listView.FullRowSelect = true;
      m_listView.Dock = DockStyle.Fill;
      m_listView.Columns.Add( "Name", 150, HorizontalAlignment.Left );
      m_listView.Columns.Add( "Value", 220, HorizontalAlignment.Left );
      Controls.Add( m_listView );

      foreach ( PropertyInfo property in theObj.GetType().GetProperties( BindingFlags.Public | BindingFlags.Instance ) )
      {
        if ( property.GetIndexParameters().Length == 0 )
        {
          PropertyInfo theProperty = property;
          m_items.Add( new KeyValuePair<String, GetInfoValue>( property.Name, () => ValueText_( theProperty.GetValue( m_theObj, null ) ) ) );
        }
      }
    }

    protected void RefreshContents()
    {
      // The object may report a change after the window has closed.
      if ( IsDisposed )
        return;

      m_listView.BeginUpdate();
      m_listView.Items.Clear();
      foreach ( KeyValuePair<String, GetInfoValue> item in m_items )
      {
        m_listView.Items.Add( new InfoFormItem( item.Key, item.Value() ) );
      }
      m_listView.EndUpdate();
    }

    private static String ValueText_( Object value )
    {
      if ( value == null )
        return "";
      if ( value is ICollection )
        return ( (ICollection)value ).Count.ToString() + " items";
      return value.ToString();
    }

    protected Object m_theObj;
    private ListView m_listView;
    private List<KeyValuePair<String, GetInfoValue>> m_items = new List<KeyValuePair<String, GetInfoValue>>();
  }
}
