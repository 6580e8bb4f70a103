using System;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// Small class that contains a tuple pair that represents a key/value pair related to an item in the list view
  /// </summary>
  public class InfoFormItem : ListViewItem
  {
    /// <summary>
    /// Constructor that takes in the item's name, and the item's value.  These are the two columns in the list
    /// view control.
    /// </summary>
    /// <param name="itemName">the first column</param>
    /// <param name="itemValue">the second column</param>
    public InfoFormItem( String itemName, String itemValue )
      : base( itemName )
    {
      SubItems.Add( itemValue );
    }
  }

  /// <summary>
  /// Form that displays an alarm's info
  /// </summary>
  public class AlarmInfoForm : InfoForm
  {
    /// <summary>
    /// Each form subscribes to its object's InfoChanged event and then calls the handler once, so
    /// the title and list are filled before the first change arrives. None of them unsubscribe, so
    /// the object keeps the form reachable after it closes.
    /// </summary>
    public AlarmInfoForm( IAlarm alarm )
      : base( alarm )
    {
      alarm.InfoChanged += new VoidHandler( AlarmInfoChanged );
      AlarmInfoChanged();
    }

    #region Internal
    private void AlarmInfoChanged()
    {
      // m_theObj holds the object passed to the base constructor, so this cast matches the
      // constructor's parameter type.
      Text = ( (IAlarm)m_theObj ).Name;
      RefreshContents();
    }
    #endregion Internal
  }

  /// <summary>
  /// Form that displays an archive's info
  /// </summary>
  public class ArchiveInfoForm : InfoForm
  {
    public ArchiveInfoForm( IFileArchive archive )
      : base( archive )
    {
      archive.InfoChanged += new VoidHandler( ArchiveInfoChanged );
      ArchiveInfoChanged();
    }

    #region Internal
    private void ArchiveInfoChanged()
    {
      Text = ( (IFileArchive)m_theObj ).FileArchivePath;
      RefreshContents();
    }
    #endregion Internal
  }

  /// <summary>
  /// Form that displays a device's info
  /// </summary>
  public class DeviceInfoForm : InfoForm
  {
    public DeviceInfoForm( IDevice device )
      : base( device )
    {
      device.InfoChanged += new VoidHandler( DeviceInfoChanged );
      DeviceInfoChanged();
    }

    #region Internal
    private void DeviceInfoChanged()
    {
      Text = ( (IDevice)m_theObj ).Name;
      RefreshContents();
    }
    #endregion Internal
  }

  public class EntityInfoForm : InfoForm
  {
    public EntityInfoForm( IEntity entity )
      : base( entity )
    {
      entity.InfoChanged += new VoidHandler( EntityInfoChanged );
      EntityInfoChanged();
    }

    #region Internal
    /// <summary>
    /// Virtual, so a subclass can change the title or contents. The override also runs when the
    /// base constructor makes its first call, before the subclass's own constructor body has run.
    /// </summary>
    protected virtual void EntityInfoChanged()
    {
      Text = ( (IEntity)m_theObj ).Name;
      RefreshContents();
    }
    #endregion Internal
  }

  /// <summary>
  /// Form that displays an NVR's info
  /// </summary>
  public class NvrInfoForm : InfoForm
  {
    public NvrInfoForm( INvr nvr )
      : base( nvr )
    {
      nvr.InfoChanged += new VoidHandler( Update_ );
      Update_();
    }

    #region Internal
    private void Update_()
    {
      Text = ( (INvr)m_theObj ).Name;
      RefreshContents();
    }
    #endregion Internal
  }

  /// <summary>
  /// Form that displays a license's info
  /// </summary>
  public class LicenseInfoForm : InfoForm
  {
    public LicenseInfoForm( ILicenseAbilities license )
      : base( license )
    {
      license.InfoChanged += new VoidHandler( Update_ );
      Update_();
    }

    #region Internal
    private void Update_()
    {
      // A license object is given a fixed title here, not a name.
      Text = "License";
      RefreshContents();
    }
    #endregion Internal
  }

  /// <summary>
  /// Form that displays a text source's info
  /// </summary>
  public class TextSourceInfoForm : InfoForm
  {
    public TextSourceInfoForm( ITextSource textSource )
      : base( textSource )
    {
      textSource.InfoChanged += new VoidHandler( TextSourceInfoChanged );
      TextSourceInfoChanged();
    }

    #region Internal
    private void TextSourceInfoChanged()
    {
      Text = ( (ITextSource)m_theObj ).Name;
      RefreshContents();
    }
    #endregion Internal
  }

  /// <summary>
  /// Form that displays a bookmark's info
  /// </summary>
  public class BookmarkInfoForm : InfoForm
  {
    public BookmarkInfoForm( IBookmark bookmark )
      : base( bookmark )
    {
      bookmark.InfoChanged += new VoidHandler( BookmarkInfoChanged_ );
      BookmarkInfoChanged_();
    }

    #region Internal
    private void BookmarkInfoChanged_()
    {
      Text = ( (IBookmark)m_theObj ).BookmarkName;
      RefreshContents();
    }
    #endregion Internal
  }
}
