using System;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// Tree node for one NVR. It adds Info, License, Backup and the NVR's alarms to the shared data store
  /// menu.
  /// </summary>
  public class TreeNodeNvr : TreeNodeDataStore
  {
    //----------------------------------------------------------------------------
    public TreeNodeNvr(INvr nvr)
      : base(nvr)
    {
      m_nvr = nvr;
      m_nvr.InfoChanged += NvrInfoChangeHandler_;

      m_infoItem = new ToolStripMenuItem("Info");
      m_infoItem.Click += OnInfoItemClick_;
      m_dataStoreContextMenu.Items.Add(m_infoItem);

      m_licenseItem = new ToolStripMenuItem("License");
      m_licenseItem.Click += OnLicenseItemClick_;
      m_dataStoreContextMenu.Items.Add(m_licenseItem);

      m_backupItem = new ToolStripMenuItem("Backup");
      m_backupItem.Click += OnBackupItemClick_;
      m_dataStoreContextMenu.Items.Add(m_backupItem);

      // One sub menu per alarm, each with Info, Acknowledge and Note.
      m_alarmsItem = new ToolStripMenuItem("Alarms");
      foreach (IAlarm alarm in m_nvr.Alarms)
      {
        IAlarm theAlarm = alarm;
        ToolStripMenuItem alarmItem = new ToolStripMenuItem(alarm.Name);
        alarmItem.DropDownItems.Add("Info", null, (sender, e) => new AlarmInfoForm(theAlarm).Show());
        alarmItem.DropDownItems.Add("Acknowledge", null, (sender, e) => AcknowledgeAlarm_(theAlarm));
        alarmItem.DropDownItems.Add("Note", null, (sender, e) => AddAlarmNote_(theAlarm));
        m_alarmsItem.DropDownItems.Add(alarmItem);
      }
      m_dataStoreContextMenu.Items.Add(m_alarmsItem);

      UpdateInfo_();
    }

    //----------------------------------------------------------------------------
    public static String ExtractNodeName(INvr nvr)
    {
      return "Nvr" + nvr.DataStoreUuid.ToString();
    }

    //----------------------------------------------------------------------------
    private void NvrInfoChangeHandler_()
    {
      UpdateInfo_();
      if (null != TreeView)
        TreeView.Refresh();
    }

    //----------------------------------------------------------------------------
    private void UpdateInfo_()
    {
      Name = ExtractNodeName(m_nvr);
      Text = m_nvr.Name;
      ToolTipText = m_nvr.DataStoreUuid.ToString();
    }

    //----------------------------------------------------------------------------
    private void OnInfoItemClick_(Object sender, EventArgs e)
    {
      NvrInfoForm form = new NvrInfoForm(m_nvr);
      form.Show();
    }

    //----------------------------------------------------------------------------
    private void OnLicenseItemClick_(Object sender, EventArgs e)
    {
      LicenseInfoForm form = new LicenseInfoForm(m_nvr.LicenseAbilities);
      form.Show();
    }

    //----------------------------------------------------------------------------
    private void OnBackupItemClick_(Object sender, EventArgs e)
    {
      using (BackupParamForm form = new BackupParamForm(m_nvr))
      {
        if (form.ShowDialog() == DialogResult.OK)
        {
          AvgError error = m_nvr.Backup(form.StartTime, form.EndTime, form.DeviceIds, form.DeleteIfReq);
          if (ErrorHelper.IsError(error))
            MessageBox.Show("Failed to backup: " + error.ToString());
        }
      }
    }

    //----------------------------------------------------------------------------
    private void AcknowledgeAlarm_(IAlarm alarm)
    {
      using (AcknowledgeAlarmForm form = new AcknowledgeAlarmForm())
      {
        if (form.ShowDialog() == DialogResult.OK)
        {
          AvgError error = alarm.Acknowledge(form.AcknowledgeNote, form.AcknowledgePermission);
          if (ErrorHelper.IsError(error))
            MessageBox.Show("Failed to acknowledge: " + error.ToString());
        }
      }
    }

    //----------------------------------------------------------------------------
    private void AddAlarmNote_(IAlarm alarm)
    {
      using (AlarmNoteForm form = new AlarmNoteForm())
      {
        if (form.ShowDialog() == DialogResult.OK)
        {
          AvgError error = alarm.AddNote(form.Note);
          if (ErrorHelper.IsError(error))
            MessageBox.Show("Failed to add note: " + error.ToString());
        }
      }
    }

    //----------------------------------------------------------------------------
    private INvr m_nvr;

    private ToolStripMenuItem m_infoItem;
    private ToolStripMenuItem m_licenseItem;
    private ToolStripMenuItem m_backupItem;
    private ToolStripMenuItem m_alarmsItem;
  }
}
