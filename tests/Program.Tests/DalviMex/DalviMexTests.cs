using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Program.Tests.DalviMex
{
    [Collection("WinForms")]
    public class DalviMexTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "dalvimex-" + Guid.NewGuid().ToString("N"));
        private readonly DateTime started = DateTime.Now.AddSeconds(-1);

        public DalviMexTests() => Directory.CreateDirectory(dir);

        public void Dispose()
        {
            foreach (string f in Written(dir)) File.Delete(f);
            Directory.Delete(dir, true);
        }

        /// <summary>Files the program wrote to folder + "\" + name: inside the folder, or beside it where "\" is no separator.</summary>
        private static string[] Written(string folder) =>
            Directory.GetFiles(Path.GetDirectoryName(folder)).Where(f => f.StartsWith(folder + "\\")).Concat(Directory.GetFiles(folder)).ToArray();

        /// <summary>Types the serial into the device list's "Operate by Device Serial" tab of a view.</summary>
        private static void TypeSerial(global::DalviMex.pubilc.DeviceList list, string serial)
        {
            Ui.Find<TabControl>(list, "tabControl").SelectedIndex = 1;
            Ui.Find<TextBox>(list, "dev_serial_input").Text = serial;
        }

        private static ListView RefreshChannels(global::DalviMex.pubilc.DeviceChannel channels)
        {
            Ui.Click(channels, "button_refresh_channel");
            ListView list = Ui.List(channels, "listSecDeviceChannel");
            Assert.True(Ui.Wait(() => list.Items.Count == 4), "channels not listed");
            return list;
        }

        [Fact]
        public void Login_InitialisesTheSdkAndShowsItsVersion()
        {
            string title = null, log = null;
            Ui.Run(form => { title = form.Text; log = Ui.Log(form); });
            Assert.Contains("1.0.0", title);
            Assert.Contains("ZaldaVo_Init succ.", log);
            Assert.Contains("The platfrom config was set succ.", log);
        }

        [Fact]
        public void Login_Cancel_ClosesTheProgramWithoutInit()
        {
            var form = Ui.Run(f => { }, arcId: null);
            Assert.True(form.IsDisposed);
            Assert.False(form.m_isInit);
        }

        [Fact]
        public void LiveView_StartsTwoChannels_TogglesAudio_AndTalksOnOne()
        {
            string log = null;
            Ui.Run(form =>
            {
                var view = form.previewWin;
                Ui.Find<TextBox>(view, "dev_serial_input").Text = "GT0000001";
                ListView channels = RefreshChannels(view.deviceList.deviceCamera);
                channels.Items[0].Checked = true;
                channels.Items[1].Checked = true;
                Button start = Ui.Find<Button>(view, "button_start_preview"), sound = Ui.Find<Button>(view, "button_sound");
                start.PerformClick();
                Assert.Equal("Stop Live View", start.Text);
                Panel tile = Ui.Find<Panel>(view, "panel_review2");
                Assert.True(Ui.Wait(() => tile.BackgroundImage != null), "no picture in the tile");
                start.PerformClick();
                Assert.Equal("Start Live View", start.Text);

                // One channel plays in the large window; audio goes on and off there.
                channels.Items[1].Checked = false;
                start.PerformClick();
                sound.PerformClick();
                Assert.Equal("Audio Off", sound.Text);
                sound.PerformClick();
                Assert.Equal("Audio On", sound.Text);
                start.PerformClick();
                Assert.Equal("Start Live View", start.Text);

                Button talk = Ui.Find<Button>(view, "button_voicetalk");
                talk.PerformClick();
                Assert.Equal("Stop Voice Talk", talk.Text);
                talk.PerformClick();
                Assert.Equal("Start Voice Talk", talk.Text);
                log = Ui.Log(form);
            });
            Assert.Equal(3, log.Split('\n').Count(l => l.StartsWith("ZaldaVo_StartRealPlay start success")));
            Assert.Contains("ZaldaVo_OpenRealPlaySound successed", log);
            Assert.Contains("ZaldaVo_StartVoiceTalk start success", log);
            Assert.DoesNotContain("failed", log);
        }

        [Fact]
        public void Playback_SearchesPlaysPausesScalesAndSnapsAPicture()
        {
            string log = null;
            Ui.Run(form =>
            {
                Ui.Click(form, "playback_button");
                var view = form.playbackWin;
                TypeSerial(view.deviceList, "GT0000001");
                Ui.Click(view.deviceList.searchVideo, "btnSearch");
                ListView records = Ui.List(view.deviceList.searchVideo, "listRecord");
                Assert.NotEmpty(records.Items);
                records.Items[0].Checked = true;
                Button start = Ui.Find<Button>(view, "button_start_playback"), pause = Ui.Find<Button>(view, "button_pause");
                start.PerformClick();
                Panel window = Ui.Find<Panel>(view, "panel_review5");
                Assert.True(Ui.Wait(() => window.BackgroundImage != null), "no picture in the window");
                pause.PerformClick();
                Assert.Equal("Resume", pause.Text);
                pause.PerformClick();
                Assert.Equal("Pause", pause.Text);
                Ui.Find<ComboBox>(view, "scale_cmb").SelectedItem = "2X";
                Ui.Click(view, "set_scale_button");
                Ui.Click(view, "button1");
                start.PerformClick();
                Assert.Equal("Start Playback", start.Text);
                log = Ui.Log(form);
            });
            Assert.Contains("ZaldaVo_StartPlayBack start success", log);
            Assert.Contains("ZaldaVo_PlayBackPause success!", log);
            Assert.Contains("ZaldaVo_PlayBackResume success!", log);
            Assert.Contains("ZaldaVo_SetPlayBackScale success!", log);
            Assert.DoesNotContain("failed", log);
            var snaps = Directory.GetFiles(".", "*.jpg", SearchOption.AllDirectories)
                .Where(f => f.Contains("Picture") && File.GetLastWriteTime(f) >= started).ToList();
            Assert.Single(snaps);
            byte[] jpeg = File.ReadAllBytes(snaps[0]);
            File.Delete(snaps[0]);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
        }

        [Fact]
        public void Download_WritesTheRecordToTheFolder_AndStops()
        {
            string log = null, browsed = null;
            Ui.Run(form =>
            {
                Ui.Click(form, "download_button");
                var view = form.downloadWin;
                TypeSerial(view.deviceList, "GT0000002");
                Ui.Click(view.deviceList.searchVideo, "btnSearch");
                Ui.List(view.deviceList.searchVideo, "listRecord").Items[0].Checked = true;
                Ui.Click(view.deviceList.searchVideo, "btnDownloadTime");
                TextBox path = Ui.Find<TextBox>(view, "textSavePath");
                Ui.Answer(f => f != form, f => f.Close());
                Ui.Click(view, "btnBrowse");
                browsed = path.Text;
                path.Text = dir;
                Ui.Click(view, "btnDownLoadStart");
                Assert.True(Ui.Wait(() => Written(dir).Any()), "no file");
                Ui.Click(view, "btnDownLoadStop");
                log = Ui.Log(form);
            });
            Assert.Equal("", browsed);
            Assert.Contains("Download started succ.", log);
            Assert.Contains("Download stopped succ.", log);
            byte[] data = File.ReadAllBytes(Written(dir).Single());
            Assert.Equal("GTSH", System.Text.Encoding.ASCII.GetString(data, 0, 4));
        }

        [Fact]
        public void Download_ToAFolderMissingAtFirst_KeepsGoingAndWritesOnceItExists()
        {
            // A file that cannot be created must not end the SDK's download thread: the program would end with it
            // (the test host only loses the thread), and the data that follows could never be written.
            string missing = Path.Combine(dir, "missing", "sub");
            bool written = false;
            Ui.Run(form =>
            {
                Ui.Click(form, "download_button");
                var view = form.downloadWin;
                TypeSerial(view.deviceList, "GT0000002");
                Ui.Click(view.deviceList.searchVideo, "btnSearch");
                Ui.List(view.deviceList.searchVideo, "listRecord").Items[0].Checked = true;
                Ui.Click(view.deviceList.searchVideo, "btnDownloadTime");
                Ui.Find<TextBox>(view, "textSavePath").Text = missing;
                Ui.Click(view, "btnDownLoadStart");
                Ui.Wait(() => false, 500);
                Directory.CreateDirectory(missing);
                written = Ui.Wait(() => Written(missing).Any());
                Ui.Click(view, "btnDownLoadStop");
            });
            Assert.True(written, "nothing written once the folder existed");
        }

        [Fact]
        public void VoiceTalkStreamTransport_StartsSendsTheFileAndStops()
        {
            string log = null;
            File.WriteAllBytes("E:\\G711test", new byte[1000]);
            try
            {
                Ui.Run(form =>
                {
                    Ui.SetSdkLog(form, dir);
                    Ui.Click(form, "button_talk_stream");
                    var view = form.VoicetalkStreamTransportWin;
                    Ui.Find<TextBox>(view, "dev_serial_input").Text = "GT0000001";
                    RefreshChannels(view.deviceList.deviceCamera).Items[2].Checked = true;
                    Ui.Click(view, "button_start_voicetalk");
                    Ui.Click(view, "button_send_stream");
                    Ui.Click(view, "button_stop_voicetalk");
                    log = Ui.Log(form);
                });
            }
            finally { File.Delete("E:\\G711test"); }
            Assert.Contains("ZaldaVo_StartVoiceTalkStreamTransport start success!", log);
            Assert.Contains("Stop voicetalk stream transport success!", log);
            Assert.DoesNotContain("failed", log);
            Assert.Contains("1000 bytes received", File.ReadAllText(Path.Combine(dir, "GarleTia.log")));
        }

        [Fact]
        public void LocalConfig_SavesPlatformAkSkAndLog_AndLoadsThemAgain()
        {
            string log = null;
            string[] loaded = null;
            Ui.Run(form =>
            {
                Ui.Click(form, "local_config_button");
                var view = form.localconfigWin;
                Assert.Equal("https://api.dorderix-proconnect.com", Ui.Find<TextBox>(view, "textPlatFormAddr").Text);
                Ui.Find<TextBox>(view, "textPlatFormAddr").Text = "https://localhost:8443";
                Ui.Click(view, "btnPlatFormConfig");
                Ui.Find<TextBox>(view, "textARCID").Text = "ak-1";
                Ui.Find<TextBox>(view, "textARCKey").Text = "sk-1";
                Ui.Click(view, "btnARCConfig");
                Ui.SetSdkLog(form, dir);

                var again = new global::DalviMex.LocalConfig();
                form.Controls.Add(again);
                Assert.True(Ui.Wait(() => again.Created));
                loaded = new[] { "textPlatFormAddr", "textARCID", "textARCKey", "textLogPath" }.Select(n => Ui.Find<TextBox>(again, n).Text)
                    .Concat(new[] { Ui.Find<ComboBox>(again, "cmbLogLevel").Text }).ToArray();
                log = Ui.Log(form);
            });
            Assert.Equal(new[] { "https://localhost:8443", "ak-1", "sk-1", dir, "DEBUG" }, loaded);
            Assert.Contains("The platfrom config was set succ.", log);
            Assert.Contains("The ARC config was set Succ.", log);
            Assert.Contains("The GarleTiaLog config was set Succ.", log);
        }

        [Fact]
        public void DeviceList_RefreshesAndDeletesADevice()
        {
            string log = null, left = null;
            Ui.Run(form =>
            {
                var list = form.previewWin.deviceList;
                Ui.Click(list, "button_refresh_device");
                ListView devices = Ui.List(list, "listSecDevice");
                Assert.True(Ui.Wait(() => devices.Items.Count == 2), "devices not listed");
                devices.Items[1].Checked = true;
                Assert.Equal("GT0000002", list.m_DeviceSerial);
                Ui.Click(list, "btnDeleteDevice");
                Assert.True(Ui.Wait(() => devices.Items.Count == 1), "device list not refreshed");
                left = devices.Items[0].SubItems[2].Text;
                log = Ui.Log(form);
            });
            Assert.Equal("GT0000001", left);
            Assert.Contains("DeleteDevice succ. [Device serial = GT0000002]", log);
        }

        [Fact]
        public void Exit_AsksLogout_NoKeepsTheForm_YesFinishesTheSdk()
        {
            bool stayed = false;
            Ui.Run(form =>
            {
                Ui.SetSdkLog(form, dir);
                Ui.AnswerLogout(DialogResult.No);
                form.Close();
                stayed = !form.IsDisposed && form.Visible;
            });
            Assert.True(stayed);
            Assert.Contains("ZaldaVo_Fini", File.ReadAllText(Path.Combine(dir, "GarleTia.log")));
        }
    }
}
