// Stand-in for the AvigilonDotNet SDK's site (types in AvigilonDotNet.cs, streams in Streams.cs): the control center, one simulated NVR
// and one backup archive instead of the real network video recorder; not the vendor's code.
// The NVR answers on a loopback address, port 38880: auto-discovered when SdkInitParams.AutoDiscoverNvrs is set, else found 200 ms after
// AddNvr. Login admin / avigilon (anything else: LoginResult.Failed); browsing, streams and queries need no login, commanding a device
// (PTZ, relay, speaker) does. Devices, entities in this order: "1001" Entrance: camera Cam1 (JPEG and H.264), "Cam1 PTZ", relay output
// "Cam1 Relay", "Cam1 Microphone", "Cam1 Speaker"; "1002" Yard: camera Cam2 (H.264 only); "1003" Loading Dock: camera Cam3 (H.264 only),
// which connects LateDeviceDelay after the NVR is found. A camera's entity id is its device's id, the others' "<device id>-<n>".
// The record of the last 24 hours (UTC): motion on the k-th camera at every full 10 minutes + 2k minutes for 30 s, recording in hourly
// segments, alarm "Cam1 Alarm" triggered at every full hour. Text source "pos1" (POS 1) with a transaction every 30 minutes over the
// last 6 hours, bookmarks "bm1" Shift change and "bm2" Delivery, licence info, and the archive, which holds devices 1001 and 1002.
// Queries run on their own thread; each Execute delivers the next page. Events are raised on the SynchronizationContext that created
// the control center (the UI thread of a WinForms caller), else on the thread that causes them (the stand-in's own, or the caller's). What the devices do (PTZ moves, relay triggers, audio
// played on a speaker) is appended to <temp>/AvigilonDotNet-<process id>.log. Dispose and Shutdown log out and forget the NVRs; the
// control center stays usable, so a later AddNvr and Login work again.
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

        internal static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime();
        internal static DateTime Floor(DateTime t, TimeSpan step) => new DateTime(t.Ticks - t.Ticks % step.Ticks, DateTimeKind.Utc);
        internal static DateTime RecordedFrom => DateTime.UtcNow.AddHours(-24);
        internal static bool IsRecorded(DateTime t) => t >= RecordedFrom && t <= DateTime.UtcNow.AddSeconds(1);
    }

    public class SiteControlCenter : IAvigilonControlCenter
    {
        static readonly List<SiteControlCenter> s_instances = new List<SiteControlCenter>();
        readonly SynchronizationContext m_context = SynchronizationContext.Current;
        readonly List<INvr> m_nvrs = new List<INvr>();
        readonly List<IFileArchive> m_archives = new List<IFileArchive>();

        public static SiteControlCenter Create(SdkInitParams p)
        {
            SiteControlCenter acc = new SiteControlCenter(p);
            lock (s_instances) s_instances.Add(acc);
            return acc;
        }

        public static AvgError ShutdownAll()
        {
            List<SiteControlCenter> all;
            lock (s_instances) { all = new List<SiteControlCenter>(s_instances); s_instances.Clear(); }
            foreach (SiteControlCenter acc in all) acc.Dispose();
            return AvgError.Success;
        }

        SiteControlCenter(SdkInitParams p)
        {
            if (p.AutoDiscoverNvrs)
                m_nvrs.Add(new SiteNvr(this, IPAddress.Loopback));
            m_archives.Add(new SiteFileArchive(this, Path.Combine(Path.GetTempPath(), "site-backup")));
        }

        public int DefaultNvrPortNumber => 38880;
        public float GlobalAudioVolume { get; set; } = 50f;
        public List<INvr> Nvrs { get { lock (m_nvrs) return new List<INvr>(m_nvrs); } }
        public List<IFileArchive> FileArchives => new List<IFileArchive>(m_archives);

        public AvgError AddNvr(IPEndPoint endPoint)
        {
            if (endPoint == null) return AvgError.Failure;
            // Only the loopback NVR answers; another address is never found, as an unreachable one.
            if (IPAddress.IsLoopback(endPoint.Address) && endPoint.Port == DefaultNvrPortNumber)
                Sim.Background(() =>
                {
                    lock (m_nvrs)
                        if (GetNvr(endPoint.Address) == null) m_nvrs.Add(new SiteNvr(this, endPoint.Address));
                }, 200);
            return AvgError.Success;
        }

        public INvr GetNvr(IPAddress address)
        {
            lock (m_nvrs) return m_nvrs.Find(n => n.Address.Equals(address));
        }

        public IStreamGroup CreateStreamGroup(PlaybackMode mode) => new SiteStreamGroup(mode);

        public AvgError CreateStreamCallback(IEntityCamera camera, IStreamGroup group, MediaCoding coding, ref IStreamCallback callback)
        {
            return CreateStreamCallback(camera, group, coding, out callback);
        }

        public AvgError CreateStreamCallback(IEntity entity, IStreamGroup group, MediaCoding coding, out IStreamCallback callback)
        {
            callback = null;
            if (!(entity is SiteCamera camera) || !(group is SiteStreamGroup g) || g.Disposed) return AvgError.NotFound;
            if ((coding & MediaCoding.Jpeg) != 0 && !camera.Jpeg) return AvgError.NotSupported;
            callback = new SiteStreamCallback(camera, g, coding);
            return AvgError.Success;
        }

        public AvgError CreateStreamWindow(IEntity entity, IStreamGroup group, out IStreamWindow window)
        {
            window = null;
            if (!(entity is SiteCamera camera) || !(group is SiteStreamGroup g) || g.Disposed) return AvgError.NotFound;
            window = new SiteStreamWindow(camera, g);
            return AvgError.Success;
        }

        public AvgError DeserializeQuery(string serialized, out IQueryContinuable query)
        {
            query = null;
            string[] f = (serialized ?? "").Split('|');
            if (f.Length != SiteQuery.FieldCount) return AvgError.Failure;
            SiteDataStore store = Nvrs.Cast<IDataStore>().Concat(m_archives).OfType<SiteDataStore>().FirstOrDefault(s => s.DataStoreUuid == f[0]);
            if (store == null) return AvgError.NotFound;
            query = SiteQuery.Parse(store, f);
            return query == null ? AvgError.Failure : AvgError.Success;
        }

        public void Dispose()
        {
            List<INvr> nvrs;
            lock (m_nvrs) { nvrs = new List<INvr>(m_nvrs); m_nvrs.Clear(); }
            foreach (SiteNvr nvr in nvrs) { nvr.Logout(); nvr.Stop(); }
        }

        internal void Raise(Action raise)
        {
            if (m_context == null) raise();
            else try { m_context.Post(_ => raise(), null); } catch (Exception) { }
        }
    }

    public abstract class SiteDataStore : IDataStore
    {
        internal readonly SiteControlCenter Site;
        readonly List<SiteDevice> m_devices = new List<SiteDevice>();
        readonly List<ITextSource> m_textSources = new List<ITextSource>();
        readonly List<IBookmark> m_bookmarks = new List<IBookmark>();
        internal readonly List<ITransaction> Transactions = new List<ITransaction>();
        protected readonly DateTime Now = Sim.Floor(DateTime.UtcNow, TimeSpan.FromMinutes(1));
        volatile bool m_stopped;

        protected SiteDataStore(SiteControlCenter site, string uuidSeed)
        {
            Site = site;
            using (var md5 = System.Security.Cryptography.MD5.Create())
                DataStoreUuid = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(uuidSeed))).ToString();
            AddDevice(new SiteDevice(this, "1001", "Entrance", "Cam1", true, EntityType.PTZ, EntityType.DigitalOutput, EntityType.Microphone, EntityType.Speaker));
            AddDevice(new SiteDevice(this, "1002", "Yard", "Cam2", false));
            m_textSources.Add(new SiteTextSource("pos1", "POS 1"));
            for (int i = 0; i < 12; ++i)
            {
                DateTime t = Now.AddMinutes(-30 * (i + 1));
                Transactions.Add(new SiteTransaction("pos1", "POS 1", t, t.AddMinutes(2), i));
            }
            m_bookmarks.Add(new SiteBookmark("bm1", "Shift change", Now.AddHours(-2)));
            m_bookmarks.Add(new SiteBookmark("bm2", "Delivery", Now.AddHours(-4)));
        }

        public string DataStoreUuid { get; }
        public bool HasDevices { get { lock (m_devices) return m_devices.Count > 0; } }
        public List<IDevice> Devices { get { lock (m_devices) return new List<IDevice>(m_devices); } }
        public List<ITextSource> TextSources => new List<ITextSource>(m_textSources);
        public List<IBookmark> Bookmarks => new List<IBookmark>(m_bookmarks);
        public IDevice GetDeviceById(string id) { lock (m_devices) return m_devices.Find(d => d.DeviceId == id); }
        public IEntity GetEntityById(string id) => Devices.SelectMany(d => d.Entities).FirstOrDefault(e => e.DeviceId == id);
        public ITextSource GetTextSourceById(string id) => m_textSources.Find(t => t.TextSourceId == id);
        public IBookmark GetBookmarkById(string id) => m_bookmarks.Find(b => b.BookmarkId == id);
        public event UuidHandler DeviceListAdd;
        public event UuidHandler TextSourceAdd;
        public event UuidHandler TextSourceRemove;
        public event UuidHandler BookmarkAdd;
        public event UuidHandler BookmarkRemove;
        public event VoidHandler InfoChanged;

        protected void AddDevice(SiteDevice device)
        {
            lock (m_devices) m_devices.Add(device);
            Raise(() => { DeviceListAdd?.Invoke(device.DeviceId); InfoChanged?.Invoke(); });
        }

        /// <summary>Raises an event of this store's objects, unless the store has been forgotten by its control center.</summary>
        internal void Raise(Action raise) => Site.Raise(() => { if (!m_stopped) raise(); });
        protected void RaiseInfoChanged() => Raise(() => InfoChanged?.Invoke());
        internal virtual void Stop() => m_stopped = true;

        /// <summary>The recorded events of the last 24 hours, made from the clock and the cameras connected now, in time order.</summary>
        internal List<SiteEvent> Events(DateTime from, DateTime to)
        {
            DateTime now = DateTime.UtcNow, first = from > Sim.RecordedFrom ? from : Sim.RecordedFrom, last = to < now ? to : now;
            DateTime hour0 = Sim.Floor(first.AddHours(-1), TimeSpan.FromHours(1));
            List<SiteEvent> events = new List<SiteEvent>();
            List<SiteCamera> cameras = Devices.SelectMany(d => d.Entities).OfType<SiteCamera>().ToList();
            for (int k = 0; k < cameras.Count; ++k)
            {
                for (DateTime t = hour0.AddMinutes(2 * k); t <= last; t = t.AddMinutes(10))
                    events.AddRange(SiteEvent.Pair(cameras[k], EventCategory.Motion, EventType.MotionStart, EventType.MotionEnd, t, t.AddSeconds(30)));
                for (DateTime t = hour0; t <= last; t = t.AddHours(1))
                    events.AddRange(SiteEvent.Pair(cameras[k], EventCategory.Recording, EventType.RecordContinuous, EventType.StopRecordingContinuous, t, t.AddHours(1)));
            }
            for (DateTime t = hour0; t <= last; t = t.AddHours(1))
                events.Add(new SiteEvent(null, EventCategory.Alarm, EventType.AlarmTriggered, t, "Alarm " + SiteNvr.AlarmName + " triggered", true) { AlarmName = SiteNvr.AlarmName });
            return events.Where(e => e.TimeStamp >= first && e.TimeStamp <= last).OrderBy(e => e.TimeStamp).ToList();
        }

        public IQuery QueryEventsAll(EventLinkMode linkMode, bool inclLinked) =>
            new SiteQuery(this, QuerySearch.EventsAll) { LinkMode = linkMode, InclLinked = inclLinked };
        public IQuery QueryEventsTimeStamp(DateTime startTimeUtc, DateTime endTimeUtc, EventLinkMode eventFilter, bool indexFilter) =>
            new SiteQuery(this, QuerySearch.EventsTimeStamp, startTimeUtc, endTimeUtc) { LinkMode = eventFilter, InclLinked = indexFilter };
        public IQuery QueryEventsType(DateTime start, DateTime end, EventLinkMode linkMode, bool inclLinked, List<EventType> types) =>
            new SiteQuery(this, QuerySearch.EventsType, start, end) { LinkMode = linkMode, InclLinked = inclLinked, Types = types };
        public IQuery QueryEventsCategory(DateTime start, DateTime end, EventLinkMode linkMode, bool inclLinked, List<EventCategory> categories, List<EventType> filteredTypes) =>
            new SiteQuery(this, QuerySearch.EventsCategory, start, end) { LinkMode = linkMode, InclLinked = inclLinked, Categories = categories, FilteredTypes = filteredTypes };
        public IQuery QueryEventsDeviceId(DateTime start, DateTime end, EventLinkMode linkMode, bool inclLinked, List<string> deviceIds) =>
            new SiteQuery(this, QuerySearch.EventsDeviceId, start, end) { LinkMode = linkMode, InclLinked = inclLinked, Ids = deviceIds };
        public IQuery QueryEventsActive() => new SiteQuery(this, QuerySearch.EventsActive);
        public IQuery QueryTransactions(DateTime start, DateTime end, List<string> textSourceIds) =>
            new SiteQuery(this, QuerySearch.TextTransactions, start, end) { Ids = textSourceIds };
        public IQuery QueryRecordingEvents(DateTime start, DateTime end, List<string> deviceIds) =>
            new SiteQuery(this, QuerySearch.Recordings, start, end) { Ids = deviceIds };
        public IQuery QueryTimelineEvents(DateTime start, DateTime end, List<string> deviceIds, TimelineEventPrecision precision) =>
            new SiteQuery(this, QuerySearch.Timeline, start, end) { Ids = deviceIds, Precision = precision };
    }

    public class SiteNvr : SiteDataStore, INvr
    {
        internal const string User = "admin", Password = "avigilon", AlarmName = "Cam1 Alarm";
        public static TimeSpan LateDeviceDelay = TimeSpan.FromSeconds(2);
        readonly SiteLicense m_license = new SiteLicense();
        readonly List<IAlarm> m_alarms;
        readonly Timer m_lateDevice;

        internal SiteNvr(SiteControlCenter site, IPAddress address) : base(site, "Site NVR " + address)
        {
            Address = address;
            m_alarms = new List<IAlarm> { new SiteAlarm(this, AlarmName, Sim.Floor(DateTime.UtcNow, TimeSpan.FromHours(1))) };
            m_license.CamerasInUse = Devices.Count;
            m_lateDevice = new Timer(_ => ConnectLateDevice_(), null, LateDeviceDelay, Timeout.InfiniteTimeSpan);
        }

        void ConnectLateDevice_()
        {
            AddDevice(new SiteDevice(this, "1003", "Loading Dock", "Cam3", false));
            m_license.CamerasInUse++;
            Raise(m_license.RaiseInfoChanged);
        }

        internal override void Stop() { base.Stop(); m_lateDevice.Dispose(); }

        public string Name => "Site NVR";
        public IPAddress Address { get; }
        public Version NvrSoftwareVersion => new Version(7, 14, 0, 0);
        public bool Authenticated { get; private set; }
        public string LastBackup { get; private set; } = "none";
        public List<IAlarm> Alarms => new List<IAlarm>(m_alarms);
        public ILicenseAbilities LicenseAbilities => m_license;
        public event BoolHandler AuthenticatedChanged;

        public LoginResult Login(string userName, string password)
        {
            if (userName != User || password != Password) return LoginResult.Failed;
            if (!Authenticated)
            {
                Authenticated = true;
                Raise(() => AuthenticatedChanged?.Invoke(true));
            }
            return LoginResult.Success;
        }

        public AvgError Logout()
        {
            if (!Authenticated) return AvgError.NotConnected;
            Authenticated = false;
            Raise(() => AuthenticatedChanged?.Invoke(false));
            return AvgError.Success;
        }

        public IAudioInStream CreateAudioInStream(IEntityCamera camera, FormatParams format) =>
            Authenticated && camera is SiteCamera c && c.Device.Store == this && c.Device.Has(EntityType.Speaker) ? new SiteAudioIn(c) : null;

        /// <summary>Checks the range and the camera ids; the simulated recorder records the job in LastBackup.</summary>
        public AvgError Backup(DateTime start, DateTime end, List<string> deviceIds, bool deleteOldestIfRequired)
        {
            if (end <= start || deviceIds.Count == 0) return AvgError.Failure;
            if (deviceIds.Any(id => GetEntityById(id) == null)) return AvgError.NotFound;
            LastBackup = start + " - " + end + ": " + string.Join(" ", deviceIds) + (deleteOldestIfRequired ? " (delete oldest)" : "");
            RaiseInfoChanged();
            return AvgError.Success;
        }
    }

    public class SiteFileArchive : SiteDataStore, IFileArchive
    {
        internal SiteFileArchive(SiteControlCenter site, string path) : base(site, path) { FileArchivePath = path; }

        public FileArchiveClass Class => FileArchiveClass.Backup;
        public bool Valid => true;
        public bool IsOpen { get; private set; } = true;
        public string FileArchivePath { get; }

        public AvgError Close()
        {
            if (!IsOpen) return AvgError.Failure;
            IsOpen = false;
            RaiseInfoChanged();
            return AvgError.Success;
        }
    }

    public class SiteDevice : IDevice
    {
        readonly List<IEntity> m_entities = new List<IEntity>();

        /// <summary>A device with its camera first (the camera's entity id is the device id), then the other entities of the camera.</summary>
        internal SiteDevice(SiteDataStore store, string id, string name, string camera, bool jpeg, params EntityType[] others)
        {
            Store = store;
            DeviceId = id;
            Name = name;
            m_entities.Add(new SiteCamera(this, id, camera, jpeg));
            for (int i = 0; i < others.Length; ++i)
            {
                string entityId = id + "-" + (i + 1), entityName = camera + " " + (others[i] == EntityType.DigitalOutput ? "Relay" : others[i].ToString());
                m_entities.Add(others[i] == EntityType.PTZ ? new SitePtz(this, entityId, entityName)
                    : others[i] == EntityType.DigitalOutput ? new SiteOutput(this, entityId, entityName)
                    : new SiteEntity(this, others[i], entityId, entityName));
            }
        }

        internal SiteDataStore Store { get; }
        public string DeviceId { get; }
        public string Name { get; }
        public bool Valid => true;
        public bool Connected => true;
        public List<IEntity> Entities => new List<IEntity>(m_entities);
        public IEntity GetEntityById(string id) => m_entities.Find(e => e.DeviceId == id);
        internal bool Has(EntityType type) => m_entities.Any(e => e.Type == type);
        public event VoidHandler InfoChanged;
        public event UuidHandler EntityListAdd;
    }

    public class SiteEntity : IEntity
    {
        internal SiteEntity(SiteDevice device, EntityType type, string id, string name) { Device = device; Type = type; DeviceId = id; Name = name; }
        internal SiteDevice Device { get; }
        public EntityType Type { get; }
        public string DeviceId { get; }
        public string Name { get; }
        public string Owner => Device.Name;
        public bool Enabled => true;
        public event VoidHandler InfoChanged;

        /// <summary>Logs what the device does; fails unless its NVR is logged in.</summary>
        protected AvgError Act(string action)
        {
            if (!(Device.Store is SiteNvr nvr) || !nvr.Authenticated) return AvgError.NotConnected;
            Sim.Journal(Name + " " + action);
            return AvgError.Success;
        }
    }

    public class SiteCamera : SiteEntity, IEntityCamera
    {
        internal SiteCamera(SiteDevice device, string id, string name, bool jpeg) : base(device, EntityType.Camera, id, name) { Jpeg = jpeg; }
        internal bool Jpeg { get; }
        public string DisplayName => Name;
        public IEntityPtz GetControllingPtz() => Device.Entities.OfType<IEntityPtz>().FirstOrDefault();
    }

    public class SitePtz : SiteEntity, IEntityPtz
    {
        readonly HashSet<byte> m_presets = new HashSet<byte> { 1, 2, 3, 4 };

        internal SitePtz(SiteDevice device, string id, string name) : base(device, EntityType.PTZ, id, name) { }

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

    public class SiteOutput : SiteEntity, IEntityDigitalOutput
    {
        internal SiteOutput(SiteDevice device, string id, string name) : base(device, EntityType.DigitalOutput, id, name) { }
        public AvgError Trigger() => Act("Trigger");
    }

    public class SiteTextSource : ITextSource
    {
        internal SiteTextSource(string id, string name) { TextSourceId = id; Name = name; }
        public string TextSourceId { get; }
        public string Name { get; }
        public event VoidHandler InfoChanged;
    }

    public class SiteBookmark : IBookmark
    {
        internal SiteBookmark(string id, string name, DateTime time) { BookmarkId = id; BookmarkName = name; Time = time; }
        public string BookmarkId { get; }
        public string BookmarkName { get; }
        public DateTime Time { get; }
        public event VoidHandler InfoChanged;
    }

    public class SiteAlarm : IAlarm
    {
        readonly SiteNvr m_nvr;
        internal SiteAlarm(SiteNvr nvr, string name, DateTime triggerTime) { m_nvr = nvr; Name = name; TriggerTime = triggerTime; }
        public string Name { get; }
        public DateTime TriggerTime { get; }
        public string State { get; private set; } = "Active";
        public string AcknowledgeNote { get; private set; } = "";
        public AlarmAcknowledgePermission AcknowledgePermission { get; private set; }
        public string Notes { get; private set; } = "";
        public event VoidHandler InfoChanged;

        public AvgError Acknowledge(string note, AlarmAcknowledgePermission permission)
        {
            if (State != "Active") return AvgError.Failure;
            State = "Acknowledged";
            AcknowledgeNote = note;
            AcknowledgePermission = permission;
            m_nvr.Raise(() => InfoChanged?.Invoke());
            return AvgError.Success;
        }

        public AvgError AddNote(string note)
        {
            if (string.IsNullOrEmpty(note)) return AvgError.Failure;
            Notes = Notes.Length == 0 ? note : Notes + "; " + note;
            m_nvr.Raise(() => InfoChanged?.Invoke());
            return AvgError.Success;
        }
    }

    public class SiteLicense : ILicenseAbilities
    {
        public int CameraChannels => 8;
        public int CamerasInUse { get; internal set; }
        public event VoidHandler InfoChanged;
        internal void RaiseInfoChanged() => InfoChanged?.Invoke();
    }

    public class SiteEvent : IEvent
    {
        internal SiteEvent(SiteEntity source, EventCategory category, EventType type, DateTime time, string message, bool isStart)
        {
            Source = source; Category = category; Type = type; TimeStamp = time; IsStart = isStart;
            Message = message;
        }

        internal static SiteEvent[] Pair(SiteEntity source, EventCategory category, EventType startType, EventType endType, DateTime start, DateTime end)
        {
            SiteEvent s = new SiteEvent(source, category, startType, start, startType + " on " + source.Name, true) { LinkMode = EventLinkMode.After };
            SiteEvent e = new SiteEvent(source, category, endType, end, endType + " on " + source.Name, false) { LinkMode = EventLinkMode.Before, Linked = s };
            s.Linked = e;
            return new[] { s, e };
        }

        internal SiteEntity Source { get; }
        internal SiteEvent Linked { get; private set; }
        internal bool IsStart { get; }
        public DateTime TimeStamp { get; }
        public EventType Type { get; }
        public EventCategory Category { get; }
        public EventLinkMode LinkMode { get; private set; }
        public string Name => Source?.Name ?? AlarmName ?? "";
        public string Message { get; }
        public string DeviceId => Source?.DeviceId;
        public string AlarmName { get; internal set; }
        internal bool IsFrom(List<string> ids) =>
            ids == null || !ids.Any(id => id != "") || (Source != null && (ids.Contains(Source.DeviceId) || ids.Contains(Source.Device.DeviceId)));
    }

    class SiteEventsResult : IQueryResultEvents
    {
        public QueryResultType Type => QueryResultType.Events;
        public List<IQueryResultEvents.Result> Results { get; } = new List<IQueryResultEvents.Result>();
    }

    class SiteTransactionsResult : IQueryResultTransactions
    {
        public QueryResultType Type => QueryResultType.Transactions;
        public List<ITransaction> Results { get; } = new List<ITransaction>();
    }

    class SiteTransactionLine : ITransactionLine
    {
        public DateTime Timestamp { get; set; }
        public string Text { get; set; }
    }

    class SiteTransaction : ITransaction
    {
        internal SiteTransaction(string sourceId, string sourceName, DateTime start, DateTime end, int number)
        {
            TextSourceId = sourceId; TextSourceName = sourceName; TransactionStart = start; TransactionEnd = end;
            Lines = new List<ITransactionLine>
            {
                new SiteTransactionLine { Timestamp = start, Text = "Sale " + (1000 + number) },
                new SiteTransactionLine { Timestamp = start.AddSeconds(40), Text = "Item " + (number % 5 + 1) + " x " + (number % 3 + 1) },
                new SiteTransactionLine { Timestamp = end, Text = "Total " + (2.5m * (number + 1)).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) },
            };
        }
        public string TextSourceId { get; }
        public string TextSourceName { get; }
        public DateTime TransactionStart { get; }
        public DateTime TransactionEnd { get; }
        public List<ITransactionLine> Lines { get; }
    }

    /// <summary>
    /// A query over a data store's event log or transactions. Each Execute delivers the next page on the stand-in's thread: a
    /// query over a span all of it (at most the day on record), one over the whole record (all or active events) PageSize
    /// results; the state stays InProgress while more pages remain, so the caller continues with another Execute.
    /// </summary>
    public class SiteQuery : IQueryContinuable
    {
        public const int PageSize = 50;
        internal const int FieldCount = 12;
        readonly SiteDataStore m_store;
        readonly List<IQueryResult> m_delivered = new List<IQueryResult>();
        readonly ManualResetEvent m_idle = new ManualResetEvent(true);
        int m_position;
        bool m_executed;

        internal SiteQuery(SiteDataStore store, QuerySearch search, DateTime start = default, DateTime end = default)
        {
            m_store = store; Search = search; Start = start; End = end;
        }

        internal DateTime Start, End;
        internal EventLinkMode LinkMode = (EventLinkMode)0x7;
        internal bool InclLinked;
        internal List<EventType> Types = new List<EventType>();
        internal List<EventCategory> Categories = new List<EventCategory>();
        internal List<EventType> FilteredTypes = new List<EventType>();
        internal List<string> Ids = new List<string>();
        internal TimelineEventPrecision Precision = TimelineEventPrecision.Exact;

        public event QueryResultHandler ResultReceived;
        public event VoidHandler ErrorOccurred;
        public QuerySearch Search { get; }
        public QueryState State { get; private set; } = QueryState.Submitted;

        public AvgError Execute()
        {
            lock (this)
            {
                if (State == QueryState.Completed || State == QueryState.Canceled || (m_executed && State == QueryState.InProgress && !m_idle.WaitOne(0)))
                    return AvgError.Failure;
                m_executed = true;
                State = QueryState.InProgress;
                m_idle.Reset();
            }
            ThreadPool.QueueUserWorkItem(_ => DeliverPage_());
            return AvgError.Success;
        }

        void DeliverPage_()
        {
            IQueryResult result;
            QueryState state;
            lock (this)
            {
                if (State == QueryState.Canceled) { m_idle.Set(); return; }
                List<object> all = Search == QuerySearch.TextTransactions ? MatchTransactions_() : MatchEvents_();
                List<object> page = all.Skip(m_position).Take(Start == default ? PageSize : all.Count).ToList();
                m_position += page.Count;
                if (Search == QuerySearch.TextTransactions)
                {
                    SiteTransactionsResult r = new SiteTransactionsResult();
                    r.Results.AddRange(page.Cast<ITransaction>());
                    result = r;
                }
                else
                {
                    SiteEventsResult r = new SiteEventsResult();
                    r.Results.AddRange(page.Cast<IQueryResultEvents.Result>());
                    result = r;
                }
                State = state = m_position >= all.Count ? QueryState.Completed : QueryState.InProgress;
                m_delivered.Add(result);
                m_idle.Set();
            }
            m_store.Raise(() => ResultReceived?.Invoke(result, state));
        }

        bool InRange_(DateTime t) => t >= Sim.Utc(Start) && t <= Sim.Utc(End);

        List<object> MatchTransactions_() =>
            m_store.Transactions.Where(t => InRange_(t.TransactionStart) && (!Ids.Any(id => id != "") || Ids.Contains(t.TextSourceId))).Cast<object>().ToList();

        List<object> MatchEvents_()
        {
            DateTime now = DateTime.UtcNow;
            Func<SiteEvent, bool> match;
            switch (Search)
            {
                case QuerySearch.EventsAll: match = e => true; break;
                case QuerySearch.EventsTimeStamp: match = e => InRange_(e.TimeStamp); break;
                case QuerySearch.EventsType: match = e => InRange_(e.TimeStamp) && (Types.Count == 0 || Types.Contains(e.Type)); break;
                // Filtered event types are left out of the chosen categories.
                case QuerySearch.EventsCategory: match = e => InRange_(e.TimeStamp) && (Categories.Count == 0 || Categories.Contains(e.Category)) && !FilteredTypes.Contains(e.Type); break;
                case QuerySearch.EventsDeviceId: match = e => InRange_(e.TimeStamp) && e.IsFrom(Ids); break;
                // An alarm, which has no end, stays active until the next one an hour later.
                case QuerySearch.EventsActive: match = e => e.IsStart && (e.Linked?.TimeStamp ?? e.TimeStamp.AddHours(1)) > now; break;
                case QuerySearch.Recordings: match = e => InRange_(e.TimeStamp) && e.Category == EventCategory.Recording && e.IsFrom(Ids); break;
                default: return Timeline_();
            }
            List<object> results = new List<object>();
            foreach (SiteEvent e in Events_().Where(match))
            {
                if (e.LinkMode != EventLinkMode.None && (e.LinkMode & LinkMode) == 0) continue;
                if (!InclLinked || e.Linked == null)
                    results.Add(new IQueryResultEvents.Result { originalEvent = e });
                else if (e.IsStart || !match(e.Linked))
                    results.Add(new IQueryResultEvents.Result { originalEvent = e, linkedEvent = e.Linked });
            }
            return results;
        }

        List<SiteEvent> Events_() => Search == QuerySearch.EventsAll || Search == QuerySearch.EventsActive
            ? m_store.Events(DateTime.MinValue, DateTime.MaxValue) : m_store.Events(Sim.Utc(Start), Sim.Utc(End));

        /// <summary>Motion and recording spans of the chosen devices that have ended, their starts rounded down to the bucket size.</summary>
        List<object> Timeline_()
        {
            long bucket;
            switch (Precision)
            {
                case TimelineEventPrecision.Exact: case TimelineEventPrecision.Milliseconds: bucket = 1; break;
                case TimelineEventPrecision.TimelineBucketSizeTenths: bucket = TimeSpan.TicksPerSecond / 10; break;
                default: bucket = TimeSpan.TicksPerSecond * (long)Math.Pow(10, Precision - TimelineEventPrecision.TimelineBucketSize1); break;
            }
            DateTime now = DateTime.UtcNow;
            return Events_()
                .Where(e => e.IsStart && e.Linked != null && e.Linked.TimeStamp <= now && (e.Category == EventCategory.Motion || e.Category == EventCategory.Recording) && InRange_(e.TimeStamp) && e.IsFrom(Ids))
                .Select(e => (object)new IQueryResultEvents.Result
                {
                    originalEvent = new SiteEvent(e.Source, e.Category, e.Type, new DateTime(e.TimeStamp.Ticks / bucket * bucket, DateTimeKind.Utc), e.Message, true),
                    linkedEvent = e.Linked,
                }).ToList();
        }

        public AvgError Cancel()
        {
            lock (this) State = QueryState.Canceled;
            return AvgError.Success;
        }

        public List<IQueryResult> GetQueryResults(bool wait)
        {
            if (wait) m_idle.WaitOne(TimeSpan.FromSeconds(10));
            lock (this) { List<IQueryResult> r = new List<IQueryResult>(m_delivered); m_delivered.Clear(); return r; }
        }

        /// <summary>Store uuid, search, parameters and the position reached, separated by '|'.</summary>
        public AvgError Serialize(out string serialized)
        {
            serialized = null;
            if (State == QueryState.Canceled) return AvgError.Failure;
            Func<IEnumerable<object>, string> list = l => string.Join(",", l.Select(o => Uri.EscapeDataString(o.ToString())));
            serialized = string.Join("|", m_store.DataStoreUuid, Search, Sim.Utc(Start).Ticks, Sim.Utc(End).Ticks, (int)LinkMode, InclLinked,
                list(Types.Cast<object>()), list(Categories.Cast<object>()), list(FilteredTypes.Cast<object>()), list(Ids), Precision, m_position);
            return AvgError.Success;
        }

        internal static SiteQuery Parse(SiteDataStore store, string[] f)
        {
            try
            {
                Func<string, List<string>> list = s => s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
                return new SiteQuery(store, (QuerySearch)Enum.Parse(typeof(QuerySearch), f[1]), new DateTime(long.Parse(f[2]), DateTimeKind.Utc), new DateTime(long.Parse(f[3]), DateTimeKind.Utc))
                {
                    LinkMode = (EventLinkMode)int.Parse(f[4]),
                    InclLinked = bool.Parse(f[5]),
                    Types = list(f[6]).Select(s => (EventType)Enum.Parse(typeof(EventType), s)).ToList(),
                    Categories = list(f[7]).Select(s => (EventCategory)Enum.Parse(typeof(EventCategory), s)).ToList(),
                    FilteredTypes = list(f[8]).Select(s => (EventType)Enum.Parse(typeof(EventType), s)).ToList(),
                    Ids = list(f[9]),
                    Precision = (TimelineEventPrecision)Enum.Parse(typeof(TimelineEventPrecision), f[10]),
                    m_position = int.Parse(f[11]),
                };
            }
            catch (Exception) { return null; }
        }
    }
}
