using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AvigilonDotNet;
using DemoApp;
using Xunit;

namespace Program.Tests.DemoApp
{
    [Collection("WinForms")]
    public class DemoAppTests
    {
        static IAvigilonControlCenter NewAcc() => new AvigilonSdk().CreateInstance(new SdkInitParams(6, 14) { AutoDiscoverNvrs = true });

        static DemoAppForm ShowMain(IAvigilonControlCenter acc)
        {
            DemoAppForm form = new DemoAppForm(acc, true);
            form.Show();
            Application.DoEvents();
            return form;
        }

        static TreeNodeNvr NvrNode(Form main) => Ui.Find<TreeView>(main).Nodes.OfType<TreeNodeNvr>().Single();
        static TreeNode Node(TreeNode parent, string name) => parent.Nodes.Find(name, true).Single();
        static void Click(TreeNode node, params string[] path) => Ui.Item(node.ContextMenuStrip, path).PerformClick();

        [Fact]
        public void InitButtonsOpenMainWindowsAndExitShutsTheSdkDown()
        {
            Ui.Run(() =>
            {
                InitForm init = new InitForm();
                init.Show();
                Button Button(string text) => Ui.All(init).OfType<Button>().First(b => b.Text == text);
                Button("Init Shared").PerformClick();
                Button("Init Shared").PerformClick();
                Button("Init Unique").PerformClick();
                DemoAppForm[] mains = init.OwnedForms.OfType<DemoAppForm>().ToArray();
                Assert.Equal(3, mains.Length);
                Assert.All(mains, m => Assert.Equal("Site NVR", NvrNode(m).Text));
                var accs = mains.Select(m => (IAvigilonControlCenter)typeof(DemoAppForm).GetField("m_acc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(m)).ToArray();
                Assert.Same(accs[0], accs[1]);
                Assert.NotSame(accs[0], accs[2]);

                // A disposed control center has forgotten its NVRs.
                mains[2].Close();
                Assert.Empty(accs[2].Nvrs);
                Assert.NotEmpty(accs[0].Nvrs);
                Button("Exit").PerformClick();
                Assert.True(init.IsDisposed);
                Assert.Empty(accs[0].Nvrs);
            });
        }

        [Fact]
        public void SiteTreeShowsTheSiteAndFollowsADeviceAddedLater()
        {
            Ui.Run(() =>
            {
                IAvigilonControlCenter acc = NewAcc();
                DemoAppForm main = ShowMain(acc);
                TreeNodeNvr nvr = NvrNode(main);
                Assert.Equal(2, nvr.Nodes.OfType<TreeNodeDevice>().Count());
                Assert.Equal(new[] { "Cam1 (Camera)", "Cam1 PTZ (PTZ)", "Cam1 Relay (DigitalOutput)", "Cam1 Microphone (Microphone)", "Cam1 Speaker (Speaker)" },
                    Node(nvr, "Device1001").Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.IsType<TreeNodeTextSource>(Node(nvr, "TextSourcepos1"));
                Assert.Equal("Delivery", Node(nvr, "Bookmarkbm2").Text);
                Assert.StartsWith("Backup [", Ui.Find<TreeView>(main).Nodes.OfType<TreeNodeArchive>().Single().Text);

                Assert.True(Ui.Pump(() => nvr.Nodes.OfType<TreeNodeDevice>().Count() == 3));
                Assert.Equal("Cam3 (Camera)", Node(nvr, "Entity1003").Text);
                main.Close();
            });
        }

        static void SetRange(TabPage tab, DateTime start, DateTime end)
        {
            DateTimePicker[] pickers = Ui.All(tab).OfType<DateTimePicker>().ToArray();
            pickers[0].Value = start;
            pickers[1].Value = end;
        }

        [Fact]
        public void EveryQueryTabListsResults()
        {
            Ui.Run(() =>
            {
                IAvigilonControlCenter acc = NewAcc();
                List<string> messages = new List<string>();
                using (Ui.Answer<Form>(messages))
                {
                    QueryForm form = new QueryForm(acc.Nvrs[0]);
                    form.Show();
                    TabControl tabs = Ui.Find<TabControl>(form);
                    ListView list = Ui.Find<ListView>(form);
                    Button execute = Ui.All(form).OfType<Button>().First(b => b.Text == "Execute");
                    foreach (TabPage tab in tabs.TabPages)
                    {
                        if (Ui.All(tab).OfType<DateTimePicker>().Any())
                            SetRange(tab, DateTime.Now.AddHours(-1), DateTime.Now);
                        if (tab is QueryEventTypesTab)
                            ((EnumListSelector<EventType>)Ui.All(tab).OfType<CheckedListBox>().Single()).Selection = new List<EventType> { EventType.MotionStart };
                        if (tab is QueryEventCategoriesTab)
                            ((EnumListSelector<EventCategory>)Ui.All(tab).OfType<CheckedListBox>().First()).Selection = new List<EventCategory> { EventCategory.Recording };
                        if (tab is QueryEventDeviceIdTab || tab is QueryTimelineTab)
                            Ui.All(tab).OfType<TextBox>().Single().Text = "1002";
                        tabs.SelectedTab = tab;
                        messages.Clear();
                        execute.PerformClick();
                        // All events over six hours fill more than one page; every other tab fits on one.
                        bool paged = tab is QueryEventAllTab;
                        Assert.True(Ui.Pump(() => list.Items.Count > 0 && messages.Count == (paged ? 0 : 1)), tab.Text);
                        string[] rows = list.Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
                        if (tab is QueryEventTypesTab)
                            Assert.All(rows, r => Assert.Contains(" MotionStart Motion ", r));
                        if (tab is QueryEventCategoriesTab || tab is QueryRecordingsTab)
                            Assert.All(rows, r => Assert.Contains(" Recording ", r));
                        if (tab is QueryEventDeviceIdTab)
                            Assert.All(rows, r => Assert.Contains("Cam2", r));
                        if (tab is QueryEventActiveTab)
                            Assert.Contains(rows, r => r.Contains("AlarmTriggered") && r.Contains("Cam1 Alarm"));
                        if (tab is QueryTextTransactionsTab)
                            Assert.Contains(rows, r => r.StartsWith("pos1 POS 1") && r.Contains("Sale "));
                        Assert.Equal(paged ? new string[0] : new[] { "Query is complete" }, messages);
                    }
                    form.Close();
                }
            });
        }

        [Fact]
        public void QueriesContinueSerializeResumeAndCancel()
        {
            Ui.Run(() =>
            {
                IAvigilonControlCenter acc = NewAcc();
                DemoAppForm main = ShowMain(acc);
                List<string> messages = new List<string>();
                using (Ui.Answer<Form>(messages))
                {
                    Click(NvrNode(main), "Query");
                    QueryForm form = Ui.Open<QueryForm>();
                    ListView list = Ui.Find<ListView>(form);
                    Button Button(Form f, string text) => Ui.All(f).OfType<Button>().First(b => b.Text == text);
                    Func<string> firstRow = () => list.Items.Count > 0 ? list.Items[0].Text : null;

                    Button(form, "Execute").PerformClick();
                    Assert.True(Ui.Pump(() => list.Items.Count == SiteQuery.PageSize));
                    string first = firstRow();
                    Button(form, "Continue").PerformClick();
                    Assert.True(Ui.Pump(() => list.Items.Count == SiteQuery.PageSize && firstRow() != first));
                    Assert.Empty(messages);

                    Button(form, "Serialize").PerformClick();
                    Assert.Equal("Query has been serialized to the clipboard", messages.Single());
                    ((ToolStripMenuItem)main.MainMenuStrip.Items[0]).DropDownItems[0].PerformClick();
                    QueryForm resumed = Ui.Open<QueryForm>();
                    Assert.Equal("Continuing Query: EventsAll", resumed.Text);
                    ListView resumedList = Ui.Find<ListView>(resumed);
                    Button(resumed, "Continue").PerformClick();
                    Assert.True(Ui.Pump(() => resumedList.Items.Count == SiteQuery.PageSize));
                    Assert.NotEqual(first, resumedList.Items[0].Text);
                    Assert.NotEqual(firstRow(), resumedList.Items[0].Text);

                    Button(form, "Cancel").PerformClick();
                    Button(form, "Continue").PerformClick();
                    Assert.Equal(new[] { "Query has been serialized to the clipboard", "Query cancel: Success", "No active query defined, unable to continue" }, messages);
                    main.Close();
                }
            });
        }

        static ListView InfoList(Form f) => Ui.Find<ListView>(f);
        static string Info(Form f, string name) => InfoList(f).Items.Cast<ListViewItem>().Single(i => i.Text == name).SubItems[1].Text;

        [Fact]
        public void CopyUuidArchiveCloseAndInfoWindows()
        {
            Ui.Run(() =>
            {
                IAvigilonControlCenter acc = NewAcc();
                DemoAppForm main = ShowMain(acc);
                TreeNodeNvr nvr = NvrNode(main);
                Click(nvr, "Copy Uuid");
                Assert.Equal(acc.Nvrs[0].DataStoreUuid, Clipboard.GetText());

                TreeNodeArchive archive = Ui.Find<TreeView>(main).Nodes.OfType<TreeNodeArchive>().Single();
                Click(archive, "Close");
                Assert.True(Ui.Pump(() => archive.Text == "Backup [closed]"));
                Click(archive, "Info");
                Assert.Equal("False", Info(Ui.Open<ArchiveInfoForm>(), "IsOpen"));

                Click(Node(nvr, "Device1001"), "Info");
                Assert.Equal("Entrance", Ui.Open<DeviceInfoForm>().Text);
                Click(Node(nvr, "Entity1001-1"), "Info");
                Assert.Equal("PTZ", Info(Ui.Open<EntityInfoForm>(), "Type"));
                Click(nvr, "Info");
                Assert.Equal("2 items", Info(Ui.Open<NvrInfoForm>(), "Devices"));
                Click(nvr, "License");
                LicenseInfoForm license = Ui.Open<LicenseInfoForm>();
                Assert.Equal("2", Info(license, "CamerasInUse"));
                Click(nvr, "Alarms", "Cam1 Alarm", "Info");
                Assert.Equal("Active", Info(Ui.Open<AlarmInfoForm>(), "State"));
                Click(Node(nvr, "TextSourcepos1"), "Info");
                Assert.Equal("POS 1", Ui.Open<TextSourceInfoForm>().Text);
                Click(Node(nvr, "Bookmarkbm1"), "Info");
                Assert.Equal("Shift change", Ui.Open<BookmarkInfoForm>().Text);

                // Info windows follow the object's InfoChanged: the late camera is counted.
                Assert.True(Ui.Pump(() => Info(license, "CamerasInUse") == "3"));
                main.Close();
            });
        }

        [Fact]
        public void EntityStreamShowsInImagePanelWithToolbar()
        {
            Ui.Run(() =>
            {
                IAvigilonControlCenter acc = NewAcc();
                DemoAppForm main = ShowMain(acc);
                Click(Node(NvrNode(main), "Entity1001"), "Display");
                ImagePanelAndToolbar panel = Ui.Find<ImagePanelAndToolbar>(main);
                ImagePanel image = Ui.Find<ImagePanel>(panel);
                ImagePanelToolbar toolbar = Ui.Find<ImagePanelToolbar>(panel);
                IStreamWindow stream = panel.Stream;
                ToolStripItem Button(string text) => toolbar.Items.Cast<ToolStripItem>().First(i => i.Text == text);
                void Press(string text) => Ui.Click(toolbar, Button(text));

                Press("ZoomIn");
                Assert.Equal(ImagePanelMouseAction.ZoomIn, image.DefaultMouseAction);
                Assert.True(((ToolStripButton)Button("ZoomIn")).Checked);
                Assert.False(((ToolStripButton)Button("None")).Checked);

                Press("Audio On");
                Assert.True(stream.EnableAudio);
                Press("Audio Off");
                Assert.False(stream.EnableAudio);
                Press("Mic On");
                Assert.True(stream.EnableAudioOut);
                Assert.Equal("Mic Off", toolbar.Items[5].Text);

                Press("Close");
                Assert.True(Ui.Pump(() => panel.IsDisposed));
                Assert.True(((SiteStreamWindow)stream).Disposed);

                // The yard camera's device has no microphone or speaker.
                Click(Node(NvrNode(main), "Entity1002"), "Display");
                ImagePanelToolbar ptzToolbar = Ui.Find<ImagePanelToolbar>(main);
                Assert.False(ptzToolbar.Items[4].Enabled);
                Assert.Equal("No Mic", ptzToolbar.Items[5].Text);
                main.Close();
            });
        }

        [Fact]
        public void ImageDisplayShowsRawFramesOfEachPixelFormat()
        {
            Ui.Run(() =>
            {
                DemoAppForm main = ShowMain(NewAcc());
                Click(Node(NvrNode(main), "Entity1001"), "Image Query");
                ImageDisplayForm queried = Ui.Open<ImageDisplayForm>();
                Assert.Contains(Ui.All(queried).OfType<Label>(), l => l.Text == "Width: 320");

                var expected = new Dictionary<PixelFormat, System.Drawing.Imaging.PixelFormat>
                {
                    { PixelFormat.PixelFormatGray8, System.Drawing.Imaging.PixelFormat.Format8bppIndexed },
                    { PixelFormat.PixelFormatBgr24, System.Drawing.Imaging.PixelFormat.Format24bppRgb },
                    { PixelFormat.PixelFormatBgr32, System.Drawing.Imaging.PixelFormat.Format32bppRgb },
                };
                foreach (var format in expected)
                {
                    SiteFrame frame = new SiteFrame(new System.Drawing.Size(101, 40), format.Key, DateTime.UtcNow);
                    ImageDisplayForm form = new ImageDisplayForm(frame);
                    form.Show();
                    System.Drawing.Bitmap bmp = (System.Drawing.Bitmap)typeof(ImageDisplayForm).GetField("m_bitmap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                    Assert.Equal(format.Value, bmp.PixelFormat);
                    // The right-most pixel of the last row lands at its place, whatever the row padding.
                    byte[] bgr = frame.GetAsArray(PixelFormat.PixelFormatBgr24, 0);
                    int o = (39 * 101 + 100) * 3;
                    System.Drawing.Color c = bmp.GetPixel(100, 39);
                    if (format.Key == PixelFormat.PixelFormatGray8)
                        Assert.Equal(frame.GetAsArray(PixelFormat.PixelFormatGray8, 0)[39 * 101 + 100], c.R);
                    else
                        Assert.Equal(new[] { bgr[o], bgr[o + 1], bgr[o + 2] }, new[] { c.B, c.G, c.R });
                    form.Close();
                    Assert.True(frame.Disposed);
                }
                main.Close();
            });
        }

        [Fact]
        public void BackupAndAlarmDialogsReturnTheirChoices()
        {
            Ui.Run(() =>
            {
                IAvigilonControlCenter acc = NewAcc();
                SiteNvr site = (SiteNvr)acc.Nvrs[0];
                DemoAppForm main = ShowMain(acc);
                TreeNodeNvr nvr = NvrNode(main);
                List<string> messages = new List<string>();
                DateTime start = DateTime.Now.AddHours(-2), end = DateTime.Now.AddHours(-1);
                int devicesWhenOpened = 0;
                using (Ui.Answer<BackupParamForm>(messages, f =>
                {
                    TreeView cameras = Ui.Find<TreeView>(f);
                    if (devicesWhenOpened == 0) devicesWhenOpened = cameras.Nodes.Count;
                    // Wait for the camera that connects while the dialog is open.
                    if (cameras.Nodes.Count < 3) return false;
                    TreeNode late = cameras.Nodes["1003"];
                    Assert.IsType<BackupNodeDevice>(late);
                    late.Nodes["1003"].Checked = true;
                    cameras.Nodes["1001"].Nodes["1001"].Checked = true;
                    DateTimePicker[] pickers = Ui.All(f).OfType<DateTimePicker>().ToArray();
                    pickers[0].Value = start;
                    pickers[1].Value = end;
                    Ui.All(f).OfType<CheckBox>().Single().Checked = true;
                    Ui.All(f).OfType<Button>().First(b => b.Text == "Ok").PerformClick();
                    return true;
                }))
                    Click(nvr, "Backup");
                Assert.Equal(2, devicesWhenOpened);
                Assert.Equal(start + " - " + end + ": 1001 1003 (delete oldest)", site.LastBackup);
                Assert.Empty(messages);

                SiteAlarm alarm = (SiteAlarm)site.Alarms[0];
                using (Ui.Answer<AcknowledgeAlarmForm>(messages, f =>
                {
                    Ui.All(f).OfType<TextBox>().Single().Text = "checked on site";
                    Ui.All(f).OfType<ComboBox>().Single().SelectedIndex = 2;
                    Ui.All(f).OfType<Button>().First(b => b.Text == "Ok").PerformClick();
                    return true;
                }))
                    Click(nvr, "Alarms", "Cam1 Alarm", "Acknowledge");
                Assert.Equal("Acknowledged checked on site SelfOnly", alarm.State + " " + alarm.AcknowledgeNote + " " + alarm.AcknowledgePermission);

                using (Ui.Answer<AlarmNoteForm>(messages, f =>
                {
                    Ui.All(f).OfType<TextBox>().Single().Text = "door closed";
                    Ui.All(f).OfType<Button>().First(b => b.Text == "Cancel").PerformClick();
                    return true;
                }))
                    Click(nvr, "Alarms", "Cam1 Alarm", "Note");
                using (Ui.Answer<AlarmNoteForm>(messages, f =>
                {
                    Ui.All(f).OfType<TextBox>().Single().Text = "door closed";
                    Ui.All(f).OfType<Button>().First(b => b.Text == "Ok").PerformClick();
                    return true;
                }))
                    Click(nvr, "Alarms", "Cam1 Alarm", "Note");
                Assert.Equal("door closed", alarm.Notes);
                Assert.Empty(messages);
                main.Close();
            });
        }
    }
}
