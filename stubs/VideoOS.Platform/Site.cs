// Stand-in (not the vendor's code): the one video-management site that the VideoOS.Platform stand-in plays.
// Host: localhost or 127.0.0.1, any port; credentials admin / mip-pass. Another host raises ServerNotFoundMIPException at
// Login, a wrong user or password InvalidCredentialsMIPException.
// Tree: site "Standin Site" > recorder "Recorder 1" (ServerType XPCORS; MacAddress, ProductName, Guid, ProductVersion) with
//   camera c1000000-0000-4000-8000-000000000001 "PTZ Camera 1" (PTZ=Yes; presets Home, Gate, Parking; related speaker),
//   camera c1000000-0000-4000-8000-000000000002 "Fixed Camera 2" (PTZ=No) and speaker "Speaker 1";
//   and a trigger root (XPCO) with the user-defined events "Open Gate" and "Sound Alarm".
// Recordings: every camera records at 10 fps from 00:00 UTC of the day before the process started until now; motion
// sequences last 20 s from minute 2 of every 10 minutes. Frames are JPEGs drawn at run time whose comment segment reads
// "camera=<id>;mode=<live|playback>;time=<utc>;pan=<p>;tilt=<t>;zoom=<z>;preset=<name>".
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.SDK.Platform;

namespace VideoOS.Platform.SiteSim
{
    internal class TreeItem : Item
    {
        public readonly List<Item> Children = new List<Item>();
        public override List<Item> GetChildren() => new List<Item>(Children);
    }

    internal class CameraItem : Item
    {
        public readonly List<Item> Presets = new List<Item>();
        public Item Speaker;
        public double Pan, Tilt, Zoom;
        public string Preset = "";
        public override List<Item> GetChildren() => new List<Item>(Presets);
        public override List<Item> GetRelated() => Speaker == null ? new List<Item>() : new List<Item> { Speaker };
    }

    internal class PresetItem : Item
    {
        public CameraItem Camera;
        public double Pan, Tilt, Zoom;
    }

    internal class SpeakerItem : Item
    {
        public long BytesReceived;
    }

    internal class TriggerItem : Item
    {
        public int Triggered;
    }

    internal static class MipSite
    {
        public const string User = "admin", Password = "mip-pass";
        public static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(100);
        public static readonly DateTime RecordingStart = DateTime.UtcNow.Date.AddDays(-1);
        public static readonly object Sync = new object();
        public static readonly TreeItem Root;
        static readonly Dictionary<string, NetworkCredential> servers = new Dictionary<string, NetworkCredential>();
        static readonly HashSet<string> loggedIn = new HashSet<string>();

        static MipSite()
        {
            var serverId = new ServerId { ServerType = "XPCO", Id = G("a1000000-0000-4000-8000-000000000001") };
            Root = new TreeItem { Name = "Standin Site", FQID = Fqid(Kind.Server, serverId, serverId.Id, Guid.Empty, FolderType.SystemDefined) };
            var recorderId = new ServerId { ServerType = "XPCORS", Id = G("a1000000-0000-4000-8000-000000000002") };
            var recorder = new TreeItem { Name = "Recorder 1", FQID = Fqid(Kind.Server, recorderId, recorderId.Id, serverId.Id, FolderType.SystemDefined) };
            recorder.Properties["MacAddress"] = "00:0C:29:5A:11:01";
            recorder.Properties["ProductName"] = "Standin Recording Server";
            recorder.Properties["Guid"] = recorderId.Id.ToString();
            recorder.Properties["ProductVersion"] = "1.0.0";
            var speaker = new SpeakerItem { Name = "Speaker 1", FQID = Fqid(Kind.Speaker, recorderId, G("5e000000-0000-4000-8000-000000000001"), recorderId.Id, FolderType.No) };
            var ptz = new CameraItem { Name = "PTZ Camera 1", Speaker = speaker, FQID = Fqid(Kind.Camera, recorderId, G("c1000000-0000-4000-8000-000000000001"), recorderId.Id, FolderType.No) };
            ptz.Properties["PTZ"] = "Yes";
            var presets = new[] { ("Home", 0.0, 0.0, 0.0), ("Gate", -0.5, -0.2, 0.3), ("Parking", 0.6, -0.1, 0.5) };
            for (int i = 0; i < presets.Length; i++)
                ptz.Presets.Add(new PresetItem { Name = presets[i].Item1, Camera = ptz, Pan = presets[i].Item2, Tilt = presets[i].Item3, Zoom = presets[i].Item4, FQID = Fqid(Guid.Empty, recorderId, G("9e000000-0000-4000-8000-00000000000" + (i + 1)), ptz.FQID.ObjectId, FolderType.No) });
            var fixedCam = new CameraItem { Name = "Fixed Camera 2", FQID = Fqid(Kind.Camera, recorderId, G("c1000000-0000-4000-8000-000000000002"), recorderId.Id, FolderType.No) };
            fixedCam.Properties["PTZ"] = "No";
            recorder.Children.AddRange(new Item[] { ptz, fixedCam, speaker });
            var triggers = new TreeItem { Name = "User-defined Events", FQID = Fqid(Kind.TriggerEvent, serverId, G("7e000000-0000-4000-8000-000000000000"), serverId.Id, FolderType.SystemDefined) };
            triggers.Children.Add(new TriggerItem { Name = "Open Gate", FQID = Fqid(Kind.TriggerEvent, serverId, G("7e000000-0000-4000-8000-000000000001"), triggers.FQID.ObjectId, FolderType.No) });
            triggers.Children.Add(new TriggerItem { Name = "Sound Alarm", FQID = Fqid(Kind.TriggerEvent, serverId, G("7e000000-0000-4000-8000-000000000002"), triggers.FQID.ObjectId, FolderType.No) });
            Root.Children.AddRange(new Item[] { recorder, triggers });
        }

        static Guid G(string s) => new Guid(s);

        static FQID Fqid(Guid kind, ServerId server, Guid id, Guid parent, FolderType folder) =>
            new FQID { Kind = kind, ServerId = server, ObjectId = id, ParentId = parent, FolderType = folder };

        static string Key(Uri uri) => uri.Host.ToLowerInvariant() + ":" + uri.Port;

        /// <summary>Throws as the site does for a host it is not, or for wrong credentials.</summary>
        public static void Check(Uri uri, NetworkCredential credential)
        {
            string host = uri.Host.ToLowerInvariant();
            if (host != "localhost" && host != "127.0.0.1")
                throw new ServerNotFoundMIPException("Server not found: " + uri.Host);
            if (credential == null || credential.UserName != User || credential.Password != Password)
                throw new InvalidCredentialsMIPException("Invalid credentials for " + (credential?.UserName ?? "(none)"));
        }

        public static NetworkCredential FromCache(CredentialCache cache, Uri uri) =>
            cache?.GetCredential(uri, "Basic") ?? cache?.GetCredential(uri, "Negotiate");

        public static void AddServer(Uri uri, NetworkCredential credential)
        {
            lock (Sync) servers[Key(uri)] = credential;
        }

        public static void Login(Uri uri)
        {
            NetworkCredential credential;
            lock (Sync) servers.TryGetValue(Key(uri), out credential);
            Check(uri, credential);
            lock (Sync) loggedIn.Add(Key(uri));
        }

        public static bool IsLoggedIn(Uri uri) { lock (Sync) return loggedIn.Contains(Key(uri)); }

        public static void Logout(Uri uri) { lock (Sync) loggedIn.Remove(Key(uri)); }

        public static bool AnyLoggedIn { get { lock (Sync) return loggedIn.Count > 0; } }

        static IEnumerable<Item> All(Item item)
        {
            yield return item;
            foreach (var child in item.GetChildren())
                foreach (var i in All(child)) yield return i;
        }

        public static Item Find(Guid id) => AnyLoggedIn ? All(Root).FirstOrDefault(i => i.FQID.ObjectId == id) : null;

        /// <summary>The camera an item names, when the site is logged in; otherwise the call fails as on a lost session.</summary>
        public static CameraItem Camera(Item item)
        {
            var camera = item == null ? null : Find(item.FQID.ObjectId) as CameraItem;
            if (camera == null) throw new InvalidOperationException("Not a camera of a logged-in site");
            return camera;
        }

        public static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime();

        /// <summary>Frame times are whole multiples of the frame interval.</summary>
        public static DateTime AlignDown(DateTime utc) => new DateTime(utc.Ticks - utc.Ticks % FrameInterval.Ticks, DateTimeKind.Utc);

        public static DateTime AlignUp(DateTime utc)
        {
            var down = AlignDown(utc);
            return down == utc ? down : down + FrameInterval;
        }

        public static bool Recorded(DateTime utc) => utc >= RecordingStart && utc <= DateTime.UtcNow;

        /// <summary>Motion sequences that overlap [from, to].</summary>
        public static IEnumerable<Tuple<DateTime, DateTime>> Motion(DateTime from, DateTime to)
        {
            var first = new DateTime(from.Ticks - from.Ticks % TimeSpan.TicksPerHour, DateTimeKind.Utc);
            for (var start = first.AddMinutes(2); start <= to; start = start.AddMinutes(10))
            {
                var end = start.AddSeconds(20);
                if (end >= from && start >= RecordingStart && end <= DateTime.UtcNow)
                    yield return Tuple.Create(start, end);
            }
        }

        /// <summary>Applies a message sent to an item of the site, as the device behind it would.</summary>
        public static void Handle(Message message, FQID destination)
        {
            var item = destination == null ? null : Find(destination.ObjectId);
            if (item == null) throw new InvalidOperationException("No such item on a logged-in site");
            lock (Sync)
            {
                if (message.MessageId == MessageId.Control.TriggerCommand)
                {
                    if (item is PresetItem preset)
                    {
                        preset.Camera.Pan = preset.Pan; preset.Camera.Tilt = preset.Tilt; preset.Camera.Zoom = preset.Zoom;
                        preset.Camera.Preset = preset.Name;
                    }
                    else if (item is TriggerItem trigger) trigger.Triggered++;
                    return;
                }
                var camera = item as CameraItem;
                if (camera == null || !camera.Properties.TryGetValue("PTZ", out var ptz) || ptz != "Yes") return;
                camera.Preset = "";
                switch (message.MessageId)
                {
                    case MessageId.Control.PTZMoveCommand:
                        string direction = message.Data as string ?? "";
                        double pan = direction.EndsWith("Left") ? -0.1 : direction.EndsWith("Right") ? 0.1 : 0;
                        double tilt = direction.StartsWith("Up") ? 0.1 : direction.StartsWith("Down") ? -0.1 : 0;
                        double zoom = direction == "ZoomIn" ? 0.1 : direction == "ZoomOut" ? -0.1 : 0;
                        Move(camera, pan, tilt, zoom);
                        break;
                    case MessageId.Control.PTZMoveStartCommand:
                        if (message.Data is PTZMoveStartCommandData2 start)
                            Move(camera, start.Pan * start.PanSpeed, start.Tilt * start.TiltSpeed, start.Zoom * start.ZoomSpeed);
                        break;
                    case MessageId.Control.PTZRectangleCommand:
                        if (message.Data is PTZRectangleCommandData r && r.RefWidth > 0 && r.RefHeight > 0)
                            Move(camera, ((r.Left + r.Right) / 2 / r.RefWidth - 0.5) * (1 - camera.Zoom), (0.5 - (r.Top + r.Bottom) / 2 / r.RefHeight) * (1 - camera.Zoom),
                                (1 - (r.Right - r.Left) / r.RefWidth) * (1 - camera.Zoom));
                        break;
                    case MessageId.Control.PTZCenterCommand:
                        if (message.Data is PTZCenterCommandData c && c.RefWidth > 0 && c.RefHeight > 0)
                            Move(camera, (c.CenterX / c.RefWidth - 0.5) * (1 - camera.Zoom), (0.5 - c.CenterY / c.RefHeight) * (1 - camera.Zoom), c.Zoom);
                        break;
                }
            }
        }

        static void Move(CameraItem camera, double pan, double tilt, double zoom)
        {
            camera.Pan = Math.Round(Math.Max(-1, Math.Min(1, camera.Pan + pan)), 2);
            camera.Tilt = Math.Round(Math.Max(-1, Math.Min(1, camera.Tilt + tilt)), 2);
            camera.Zoom = Math.Round(Math.Max(0, Math.Min(1, camera.Zoom + zoom)), 2);
        }

        static readonly ImageCodecInfo JpegCodec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        /// <summary>A JPEG of the camera's view at a time: its name, the time and the PTZ position, also in a comment segment.</summary>
        public static byte[] Frame(CameraItem camera, string mode, DateTime utc, int width, int height, int compression)
        {
            width = width > 0 ? width : 640;
            height = height > 0 ? height : 360;
            string text;
            double pan, tilt, zoom;
            lock (Sync)
            {
                pan = camera.Pan; tilt = camera.Tilt; zoom = camera.Zoom;
                text = string.Format(CultureInfo.InvariantCulture, "camera={0};mode={1};time={2:yyyy-MM-ddTHH:mm:ss.fffZ};pan={3:0.00};tilt={4:0.00};zoom={5:0.00};preset={6}",
                    camera.FQID.ObjectId, mode, utc, pan, tilt, zoom, camera.Preset);
            }
            byte[] jpeg;
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var font = new Font(FontFamily.GenericSansSerif, Math.Max(6f, height / 24f)))
                {
                    g.Clear(mode == "live" ? Color.FromArgb(20, 60, 90) : Color.FromArgb(60, 40, 20));
                    float r = (float)(height * (0.1 + zoom * 0.3));
                    g.FillEllipse(Brushes.Orange, (float)((0.5 - pan / 2) * width) - r, (float)((0.5 + tilt / 2) * height) - r, 2 * r, 2 * r);
                    g.DrawString(camera.Name + "\n" + text.Replace(';', '\n'), font, Brushes.White, 4, 4);
                }
                using (var stream = new MemoryStream())
                using (var parameters = new EncoderParameters(1))
                {
                    long quality = compression > 0 ? Math.Max(5, Math.Min(95, 100 - compression)) : 75;
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
                    bitmap.Save(stream, JpegCodec, parameters);
                    jpeg = stream.ToArray();
                }
            }
            var comment = Encoding.ASCII.GetBytes(text);
            var result = new byte[jpeg.Length + comment.Length + 4];
            result[0] = 0xFF; result[1] = 0xD8; result[2] = 0xFF; result[3] = 0xFE;
            result[4] = (byte)((comment.Length + 2) >> 8); result[5] = (byte)(comment.Length + 2);
            Buffer.BlockCopy(comment, 0, result, 6, comment.Length);
            Buffer.BlockCopy(jpeg, 2, result, 6 + comment.Length, jpeg.Length - 2);
            return result;
        }

        public static void Trace(string text) => Console.WriteLine("[VideoOS stand-in] " + text);
    }
}
