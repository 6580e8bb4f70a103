/*
 * Shows the devices returned by DeviceMgr.getAllDevice in a checkbox list view and passes the
 * chosen serial on to the search, channel and serial-display objects it holds. A refresh clears
 * the rows, then a background thread fetches the devices and hands the list back to the UI thread
 * through Invoke. There, each device becomes one row whose sub-items follow the column order set
 * in the designer. Checking a row makes it the only checked one, looks up its serial in
 * m_listDevice by row index and pushes it to the other objects. A second tab lets a serial be
 * typed instead.
 */
using DalviMex.pubilc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using static DalviMex.DeviceMgr;

namespace DalviMex.pubilc
{
    public partial class DeviceList : UserControl
    {


        public DeviceList()
        {
            InitializeComponent();
        }

        private void deviceLoad(object sender, EventArgs e)
        {
            m_addDeviceList = new AddDeviceList(addDeviceList);
        }

        /// <summary>
        /// Appends one row per device in list order, so row i always matches listDevice[i];
        /// listSecDevice_ItemChecked relies on this when it indexes m_listDevice. The item's own
        /// text stays empty for the narrow first column, and the nine sub-items fill the remaining
        /// columns in header order.
        /// </summary>
        private void addDeviceList(ref List<DeviceInfo> listDevice)
        {
            for (int i = 0; i < listDevice.Count; i++)
            {
                ListViewItem item = new ListViewItem();
                item.SubItems.Add(listDevice[i].deviceName);
                item.SubItems.Add(listDevice[i].deviceSerial);
                item.SubItems.Add(listDevice[i].deviceType);
                item.SubItems.Add(listDevice[i].deviceVersion);
                // Any value outside 1 to 5, including 0, shows Unknown; for example, mainCategory
                // 2 displays NVR.
                if (1 == listDevice[i].mainCategory)
                {
                    item.SubItems.Add("IPC");
                }
                else if (2 == listDevice[i].mainCategory)
                {
                    item.SubItems.Add("NVR");
                }
                else if (3 == listDevice[i].mainCategory)
                {
                    item.SubItems.Add("AlarmHost");
                }
                else if (4 == listDevice[i].mainCategory)
                {
                    item.SubItems.Add("Intercomm");
                }
                else if (5 == listDevice[i].mainCategory)
                {
                    item.SubItems.Add("AccessControl");
                }
                else
                {
                    item.SubItems.Add("Unknown");
                }

                // The minor category uses its own table, so the same number reads differently:
                // subCategory 1 shows NVR while mainCategory 1 shows IPC. Values outside 1 to 3
                // show Unknown.
                if (1 == listDevice[i].subCategory)
                {
                    item.SubItems.Add("NVR");
                }
                else if (2 == listDevice[i].subCategory)
                {
                    item.SubItems.Add("DVR");
                }
                else if (3 == listDevice[i].subCategory)
                {
                    item.SubItems.Add("Ax2");
                }
                else
                {
                    item.SubItems.Add("Unknown");
                }
                // Only 0 and 1 are recognised, so a status such as 2 shows Unknown rather than
                // Offline.
                if (0 == listDevice[i].deviceOnlineStatus)
                {
                    item.SubItems.Add("Offline");
                }
                else if (1 == listDevice[i].deviceOnlineStatus)
                {
                    item.SubItems.Add("Online");
                }
                else
                {
                    item.SubItems.Add("Unknown");
                }
                // Any non-zero value counts as subscribed, so both 1 and 2 display Yes.
                if (0 == listDevice[i].isSubscribed)
                {
                    item.SubItems.Add("No");
                }
                else
                {
                    item.SubItems.Add("Yes");
                }
                item.SubItems.Add(listDevice[i].deviceAddTime);
                // Inserting at the current Count appends to the end, which keeps the rows in the
                // same order as listDevice.
                this.listSecDevice.Items.Insert(this.listSecDevice.Items.Count, item);
            }
        }

        /// <summary>
        /// Clears the rows on the calling thread before the fetch starts, so the view stays empty
        /// if the fetch fails. The delegate must be assigned before the thread starts, because
        /// refreshDeviceThread passes it to Invoke.
        /// </summary>
        public void deviceRefresh()
        {
            this.listSecDevice.Items.Clear();
            m_refreshDeviceList = new RefreshDeviceList(updateDeviceList);
            refreshDeviceList();
        }

        private void updateDeviceList(ref List<DeviceInfo> listDevice)
        {
            // Clearing again on the UI thread means overlapping refreshes each end with exactly
            // one row per device from the latest fetch.
            listSecDevice.Items.Clear();
            addDeviceList(ref listDevice);
        }

        private void refreshDeviceList()
        {
            // The fetch runs off the UI thread so a slow DeviceMgr call does not freeze the
            // control. IsBackground lets the process exit without waiting for it.
            Thread refreshT = new Thread(refreshDeviceThread);
            refreshT.IsBackground = true;
            refreshT.Start();
        }

        private void refreshDeviceThread()
        {
            CheckForIllegalCrossThreadCalls = false;
            string msg = "";
            List<DeviceInfo> listDevice = new List<DeviceInfo>();
            // On failure the method logs and returns without touching the view or m_listDevice.
            if (!DeviceMgr.getAllDevice(ref listDevice))
            {
                msg = "Get all devices failed!";
                sdkdemo.printLogInfo(msg);
                return;
            }

            msg = "Get all devices succ.";
            sdkdemo.printLogInfo(msg);



            // Invoke runs updateDeviceList on the control's UI thread and blocks this thread until
            // it finishes. m_listDevice is replaced only afterwards, with the same list the rows
            // were built from.
            Invoke(m_refreshDeviceList, listDevice);
            m_listDevice = listDevice;
        }
        /// <summary>
        /// Holds the last successfully fetched devices; its indices line up with the rows of
        /// listSecDevice.
        /// </summary>
        private List<DeviceInfo> m_listDevice = new List<DeviceInfo>();
        private AddDeviceList m_addDeviceList = null;       
        /// <summary>
        /// Set by deviceRefresh and called through Invoke from the refresh thread.
        /// </summary>
        private RefreshDeviceList m_refreshDeviceList = null;

        /// <summary>
        /// These objects are updated whenever a device is chosen or cleared.
        /// </summary>
        public DeviceChannel deviceCamera = new DeviceChannel();
        public SearchVideo searchVideo = new SearchVideo();

        /// <summary>
        /// Holds the chosen device's serial. It stays empty until a row is checked or a serial is
        /// typed, and both delete handlers do nothing while it is empty.
        /// </summary>
        public string m_DeviceSerial = "";
        public SelectDeviceSerial selectDeviceSerial = new SelectDeviceSerial();
        
        /// <summary>
        /// When true, checking a device also calls deviceChannelRefresh for that serial; when
        /// false, only the serial is shown.
        /// </summary>
        public bool m_bChannel = false;
        private delegate void AddDeviceList(ref List<DeviceInfo> listDevice);
        private delegate void RefreshDeviceList(ref List<DeviceInfo> listDevice);



        private void listSecDevice_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // Checking a row selects it and unchecks every other checked row, so the list acts as
            // a single choice. Each uncheck re-enters this handler through the else branch and
            // clears the other objects before the lookup below, so the new serial is shown after
            // those clears instead of being wiped by them. With MultiSelect off, SelectedItems[0]
            // is the row just selected.
            if (e.Item.Checked)
            {
                e.Item.Selected = e.Item.Checked;
                foreach (ListViewItem itemSel in listSecDevice.CheckedItems)
                {
                    if (itemSel != e.Item)
                    {
                        itemSel.Checked = false;
                    }
                }
                searchVideo.searchVideoClear();
                m_DeviceSerial = m_listDevice[listSecDevice.SelectedItems[0].Index].deviceSerial;
                searchVideo.selectDeviceSerial.showDeviceSerial(m_DeviceSerial);
                searchVideo.setInitParam();

                selectDeviceSerial.showDeviceSerial(m_DeviceSerial);
                if (m_bChannel)
                {
                    deviceCamera.deviceChannelRefresh(m_DeviceSerial);
                }
            }
            else
            {
                // Unchecking does nothing until some serial has been chosen. m_DeviceSerial keeps
                // its value, so the delete button still targets the last chosen device.
                if (!String.IsNullOrEmpty(m_DeviceSerial))
                {
                    selectDeviceSerial.clearText();
                    deviceCamera.clearItems();
                    searchVideo.searchVideoClear();
                }
            }
        }

        private void button_refresh_device_Click(object sender, EventArgs e)
        {
            deviceRefresh();
        }

        private void btnDeleteDevice_Click(object sender, EventArgs e)
        {
            // Deletion needs a chosen serial. On success the list is fetched again and the search
            // object's serial display is cleared; on failure nothing is logged or changed.
            if ("" == m_DeviceSerial)
            {
                sdkdemo.printLogInfo("Please select one device in the device list!");
                return;
            }
            if (DeviceMgr.deleteDevice(m_DeviceSerial))
            {
                string msg = "DeleteDevice succ. [Device serial = " + m_DeviceSerial + "]";
                sdkdemo.printLogInfo(msg);
                deviceRefresh();
                searchVideo.selectDeviceSerial.clearText();
            }
        }

        private void btn_switch_mode_Click(object sender, EventArgs e)
        {
            // Runs the same deletion steps as btnDeleteDevice_Click for the chosen serial.
            if ("" == m_DeviceSerial)
            {
                sdkdemo.printLogInfo("Please select one device in the device list!");
                return;
            }
            if (DeviceMgr.deleteDevice(m_DeviceSerial))
            {
                string msg = "DeleteDevice succ. [Device serial = " + m_DeviceSerial + "]";
                sdkdemo.printLogInfo(msg);
                deviceRefresh();
                searchVideo.selectDeviceSerial.clearText();
            }
        }

        public void closeDeviceSource()
        {
            // Disables the checkbox, both buttons and the list, but not dev_serial_input, which
            // enableDeviceSerialsNum sets separately; openDeviceSource re-enables the same four
            // controls.
            checkDevice.Enabled = false;
            btnDeleteDevice.Enabled = false;
            button_refresh_device.Enabled = false;
            listSecDevice.Enabled = false;
        }

        public void openDeviceSource()
        {
            checkDevice.Enabled = true;
            btnDeleteDevice.Enabled = true;
            button_refresh_device.Enabled = true;
            listSecDevice.Enabled = true;
        }

        private void dev_serial_input_TextChanged(object sender, EventArgs e)
        {
            // Acts only while the serial-entry tab (index 1) is selected, so text changes made
            // while the list tab is showing are ignored. Each change replaces m_DeviceSerial and
            // resets the search object. Unlike checking a row, the channel object only has the
            // serial stored in m_strDevSerial and is not refreshed.
            if (tabControl.SelectedIndex == 1)
            {
                searchVideo.searchVideoClear();
                m_DeviceSerial = dev_serial_input.Text;
                searchVideo.selectDeviceSerial.showDeviceSerial(m_DeviceSerial);
                searchVideo.setInitParam();

                selectDeviceSerial.showDeviceSerial(m_DeviceSerial);
                deviceCamera.m_strDevSerial = m_DeviceSerial;
            }
        }

        public void enableDeviceSerialsNum(bool b_Enable)
        {
            dev_serial_input.Enabled = b_Enable;
        }

        private void dev_serial_label_Click(object sender, EventArgs e)
        {

        }
    }
}
