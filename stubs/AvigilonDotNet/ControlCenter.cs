// Stand-in for the AvigilonDotNet SDK's control center and NVR (types in AvigilonDotNet.cs), proxy side; not the vendor's code.
// Plays one NVR on any loopback address, port 38880 (the control center's default), login admin / avigilon (else LoginResult.Failed).
// Devices, in entity order: "1001" Entrance: camera Cam1 (JPEG and H.264, microphone and speaker), its PTZ head, relay output "Cam1 Relay";
// "1002" Yard: camera Cam2 (H.264 only). Recordings cover the last 24 hours (Queries.cs); frames are made in Streams.cs.
// What the devices do (PTZ moves, relay triggers, audio played on a speaker) is appended to <temp>/AvigilonDotNet-<process id>.log.
// Dispose and Shutdown log out and forget the NVRs; the control center stays usable, so a later AddNvr and Login work again.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace AvigilonDotNet
{
    public class AvigilonSdk
    {
        readonly List<ControlCenter> m_centers = new List<ControlCenter>();

        public IAvigilonControlCenter CreateInstance(SdkInitParams p)
        {
            var center = new ControlCenter();
            lock (m_centers) m_centers.Add(center);
            return center;
        }

        public AvgError Shutdown()
        {
            lock (m_centers)
            {
                foreach (var center in m_centers) center.Dispose();
                m_centers.Clear();
            }
            return AvgError.Success;
        }
    }

    internal static class Sim
    {
        internal static readonly string JournalPath = Path.Combine(Path.GetTempPath(), "AvigilonDotNet-" + Process.GetCurrentProcess().Id + ".log");
        static readonly object s_lock = new object();

        internal static void Journal(string line)
        {
            lock (s_lock) File.AppendAllText(JournalPath, DateTime.UtcNow.ToString("o") + " " + line + "\n");
        }

        /// <summary>Runs an SDK callback on its own thread, as the SDK raises its events.</summary>
        internal static void Background(Action action, int delayMs = 0)
        {
            new Thread(() => { Thread.Sleep(delayMs); try { action(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }
    }

    internal class ControlCenter : IAvigilonControlCenter
    {
        internal const int NvrPort = 38880;
        readonly List<Recorder> m_nvrs = new List<Recorder>();

        public int DefaultNvrPortNumber => NvrPort;
        public float GlobalAudioVolume { get; set; } = 50f;

        public AvgError AddNvr(IPEndPoint endPoint)
        {
            if (endPoint == null) return AvgError.Failure;
            // Only the loopback NVR answers; another address is never found, as an unreachable one.
            if (!IPAddress.IsLoopback(endPoint.Address) || endPoint.Port != NvrPort) return AvgError.Success;
            Sim.Background(() =>
            {
                lock (m_nvrs)
                    if (!m_nvrs.Exists(n => n.Address.Equals(endPoint.Address))) m_nvrs.Add(new Recorder(endPoint.Address));
            }, 200);
            return AvgError.Success;
        }

        public INvr GetNvr(IPAddress address)
        {
            lock (m_nvrs) return m_nvrs.Find(n => n.Address.Equals(address));
        }

        public IStreamGroup CreateStreamGroup(PlaybackMode mode) => new StreamGroup(mode);

        public AvgError CreateStreamCallback(IEntityCamera camera, IStreamGroup group, MediaCoding coding, ref IStreamCallback callback)
        {
            return CreateStreamCallback((IEntity)camera, group, coding, out callback);
        }

        public AvgError CreateStreamCallback(IEntity entity, IStreamGroup group, MediaCoding coding, out IStreamCallback callback)
        {
            callback = null;
            var error = Check(entity, group);
            if (error != AvgError.Success) return error;
            var camera = (Camera)entity;
            if ((coding & MediaCoding.Jpeg) != 0 && !camera.Jpeg) return AvgError.NotSupported;
            callback = new StreamCallback(camera, (StreamGroup)group, coding);
            return AvgError.Success;
        }

        public AvgError CreateStreamWindow(IEntity entity, IStreamGroup group, out IStreamWindow window)
        {
            window = null;
            var error = Check(entity, group);
            if (error != AvgError.Success) return error;
            window = new StreamWindow((Camera)entity);
            return AvgError.Success;
        }

        static AvgError Check(IEntity entity, IStreamGroup group)
        {
            if (!(entity is Camera camera) || !(group is StreamGroup g) || g.Disposed) return AvgError.NotFound;
            return camera.Nvr.LoggedIn ? AvgError.Success : AvgError.NotConnected;
        }

        public void Dispose()
        {
            lock (m_nvrs)
            {
                foreach (var nvr in m_nvrs) nvr.Logout();
                m_nvrs.Clear();
            }
        }
    }

    internal partial class Recorder : INvr
    {
        internal const string User = "admin", Password = "avigilon";
        readonly List<IDevice> m_devices = new List<IDevice>();
        volatile bool m_loggedIn, m_loaded;

        public Recorder(IPAddress address)
        {
            Address = address;
            var cam1 = new Camera(this, "1001", "Cam1", 0, true);
            m_devices.Add(new RecorderDevice(this, "1001", "Entrance", cam1, new PtzHead(this, "1001", "Cam1 PTZ"), new RelayOutput(this, "1001", "Cam1 Relay")));
            m_devices.Add(new RecorderDevice(this, "1002", "Yard", new Camera(this, "1002", "Cam2", 1, false)));
        }

        internal bool LoggedIn => m_loggedIn;
        internal IEnumerable<Camera> Cameras => m_devices.SelectMany(d => d.Entities).OfType<Camera>();

        public string Name => "Stand-in NVR";
        public IPAddress Address { get; }
        public Version NvrSoftwareVersion => new Version(7, 14, 0, 0);
        public string DataStoreUuid => "nvr-" + Address;
        public bool HasDevices => m_loggedIn && m_loaded;
        public List<IDevice> Devices => HasDevices ? new List<IDevice>(m_devices) : new List<IDevice>();
        public List<ITextSource> TextSources => new List<ITextSource>();
        public List<IBookmark> Bookmarks => new List<IBookmark>();
        public IDevice GetDeviceById(string id) => Devices.Find(d => d.DeviceId == id);
        public IEntity GetEntityById(string id) => Devices.SelectMany(d => d.Entities).FirstOrDefault(e => e.DeviceId == id);
        public ITextSource GetTextSourceById(string id) => null;
        public IBookmark GetBookmarkById(string id) => null;

        public event UuidHandler DeviceListAdd;
        public event UuidHandler TextSourceAdd;
        public event UuidHandler TextSourceRemove;
        public event UuidHandler BookmarkAdd;
        public event UuidHandler BookmarkRemove;
        public event BoolHandler AuthenticatedChanged;
        public event VoidHandler InfoChanged;

        public LoginResult Login(string userName, string password)
        {
            if (userName != User || password != Password) return LoginResult.Failed;
            if (!m_loggedIn)
            {
                m_loggedIn = true;
                // The device list loads a moment after the login.
                Sim.Background(() =>
                {
                    m_loaded = true;
                    foreach (var device in m_devices) DeviceListAdd?.Invoke(device.DeviceId);
                    AuthenticatedChanged?.Invoke(true);
                }, 200);
            }
            return LoginResult.Success;
        }

        public AvgError Logout()
        {
            if (!m_loggedIn) return AvgError.NotConnected;
            m_loggedIn = m_loaded = false;
            Sim.Background(() => AuthenticatedChanged?.Invoke(false));
            return AvgError.Success;
        }

        public IAudioInStream CreateAudioInStream(IEntityCamera camera, FormatParams format)
        {
            return m_loggedIn && camera is Camera c && c.Nvr == this && c.Audio ? new AudioInStream(c) : null;
        }
    }

    internal class RecorderDevice : IDevice
    {
        readonly Recorder m_nvr;
        readonly List<IEntity> m_entities;

        public RecorderDevice(Recorder nvr, string id, string name, params IEntity[] entities)
        {
            m_nvr = nvr;
            DeviceId = id;
            Name = name;
            m_entities = new List<IEntity>(entities);
        }

        public string DeviceId { get; }
        public string Name { get; }
        public bool Valid => true;
        public bool Connected => m_nvr.LoggedIn;
        public List<IEntity> Entities => new List<IEntity>(m_entities);
        public IEntity GetEntityById(string id) => m_entities.Find(e => e.Name == id);
        public event VoidHandler InfoChanged;
        public event UuidHandler EntityListAdd;
    }

    internal abstract class Entity : IEntity
    {
        protected Entity(Recorder nvr, EntityType type, string deviceId, string name)
        {
            Nvr = nvr;
            Type = type;
            DeviceId = deviceId;
            Name = name;
        }

        internal Recorder Nvr { get; }
        public EntityType Type { get; }
        public string DeviceId { get; }
        public string Name { get; }
        public bool Enabled => true;
        public event VoidHandler InfoChanged;

        /// <summary>Logs what the device does; fails while the NVR is logged out.</summary>
        protected AvgError Act(string action)
        {
            if (!Nvr.LoggedIn) return AvgError.NotConnected;
            Sim.Journal(Name + " " + action);
            return AvgError.Success;
        }
    }

    internal class Camera : Entity, IEntityCamera
    {
        public Camera(Recorder nvr, string deviceId, string name, int index, bool full) : base(nvr, EntityType.Camera, deviceId, name)
        {
            Index = index;
            Jpeg = Audio = full;
        }

        internal int Index { get; }
        internal bool Jpeg { get; }
        internal bool Audio { get; }
        public string DisplayName => Name;
        public IEntityPtz GetControllingPtz() => Nvr.GetDeviceById(DeviceId)?.Entities.OfType<IEntityPtz>().FirstOrDefault();
    }

    internal class PtzHead : Entity, IEntityPtz
    {
        readonly HashSet<byte> m_presets = new HashSet<byte> { 1, 2, 3, 4 };

        public PtzHead(Recorder nvr, string deviceId, string name) : base(nvr, EntityType.PTZ, deviceId, name) { }

        public PtzEntityCapabilities Capabilities => PtzEntityCapabilities.SupportContinuousPtz | PtzEntityCapabilities.SupportContinuousZoom;
        public AvgError MovePanTilt(PanTiltDirection d, float speed) => speed > 0 && speed <= 1 ? Act($"MovePanTilt {d} {speed:0.##}") : AvgError.Failure;
        public AvgError StopPanTilt() => Act("StopPanTilt");
        public AvgError StopZoom() => Act("StopZoom");
        public AvgError MoveZoom(bool zoomIn) => Act(zoomIn ? "MoveZoom in" : "MoveZoom out");
        public AvgError PtzContinuous(PtzMovement m, float pan, float tilt, float zoom) => Act($"PtzContinuous {m} {pan:0.##} {tilt:0.##} {zoom:0.##}");

        public AvgError DoPtzPresetAction(PtzPresetAction action, byte preset)
        {
            lock (m_presets)
            {
                if (action == PtzPresetAction.eCreate) m_presets.Add(preset);
                else if (!m_presets.Contains(preset)) return AvgError.NotFound;
            }
            return Act($"Preset {action} {preset}");
        }

        public AvgError PtzRelativeFov(RectangleF rect)
        {
            if (rect.Width <= 0 || rect.Height <= 0 || rect.Left < 0 || rect.Top < 0 || rect.Right > 1 || rect.Bottom > 1) return AvgError.Failure;
            return Act($"PtzRelativeFov {rect.X:0.##} {rect.Y:0.##} {rect.Width:0.##} {rect.Height:0.##}");
        }
    }

    internal class RelayOutput : Entity, IEntityDigitalOutput
    {
        public RelayOutput(Recorder nvr, string deviceId, string name) : base(nvr, EntityType.DigitalOutput, deviceId, name) { }
        public AvgError Trigger() => Act("Trigger");
    }

    internal class AudioInStream : IAudioInStream
    {
        readonly Camera m_camera;
        volatile bool m_disposed;

        public AudioInStream(Camera camera) { m_camera = camera; }

        public AvgError SendData(byte[] data)
        {
            if (m_disposed || !m_camera.Nvr.LoggedIn) return AvgError.NotConnected;
            if (data == null || data.Length == 0) return AvgError.Failure;
            Sim.Journal($"{m_camera.Name} speaker played {data.Length} bytes");
            return AvgError.Success;
        }

        public void Dispose() { m_disposed = true; }
    }
}
