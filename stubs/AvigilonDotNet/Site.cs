// Stand-in behaviour for the AvigilonDotNet SDK (types in AvigilonDotNet.cs): a simulated site instead of the real network video recorder.
// One NVR with a camera (microphone, speaker), a PTZ camera and a relay; a fourth camera connects after LateDeviceDelay; a text source,
// bookmarks, an alarm, licence info and an event log over the last six hours; one backup archive. Events are raised on the
// SynchronizationContext that created the control center (the UI thread of a WinForms caller), else on the stand-in's own thread.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace AvigilonDotNet
{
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
                m_nvrs.Add(new SiteNvr(this, IPAddress.Loopback, "Site NVR"));
            m_archives.Add(new SiteFileArchive(this, Path.Combine(Path.GetTempPath(), "site-backup")));
        }

        public bool Disposed { get; private set; }
        public int DefaultNvrPortNumber => 38880;
        public float GlobalAudioVolume { get; set; } = 1f;
        public List<INvr> Nvrs { get { lock (m_nvrs) return new List<INvr>(m_nvrs); } }
        public List<IFileArchive> FileArchives => new List<IFileArchive>(m_archives);

        public AvgError AddNvr(IPEndPoint endPoint)
        {
            lock (m_nvrs)
                if (GetNvr(endPoint.Address) == null)
                    m_nvrs.Add(new SiteNvr(this, endPoint.Address, "NVR " + endPoint.Address));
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
            if (!(entity is SiteCamera) || !(group is SiteStreamGroup g) || g.Disposed) return AvgError.NotSupported;
            callback = new SiteStreamCallback((SiteCamera)entity, g, coding);
            return AvgError.Success;
        }

        public AvgError CreateStreamWindow(IEntity entity, IStreamGroup group, out IStreamWindow window)
        {
            window = null;
            if (!(entity is SiteCamera) || !(group is SiteStreamGroup g) || g.Disposed) return AvgError.NotSupported;
            window = new SiteStreamWindow((SiteCamera)entity, g);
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
            Disposed = true;
            foreach (INvr nvr in Nvrs) ((SiteNvr)nvr).Stop();
        }

        internal void Raise(Action raise)
        {
            if (Disposed) return;
            if (m_context == null) { raise(); return; }
            try { m_context.Post(_ => { if (!Disposed) raise(); }, null); }
            catch (Exception) { }
        }
    }

    public abstract class SiteDataStore : IDataStore
    {
        internal readonly SiteControlCenter Site;
        readonly List<SiteDevice> m_devices = new List<SiteDevice>();
        readonly List<ITextSource> m_textSources = new List<ITextSource>();
        readonly List<IBookmark> m_bookmarks = new List<IBookmark>();
        readonly List<SiteEvent> m_events = new List<SiteEvent>();
        internal readonly List<ITransaction> Transactions = new List<ITransaction>();
        protected readonly DateTime Now = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute, DateTimeKind.Utc);

        protected SiteDataStore(SiteControlCenter site, string uuidSeed)
        {
            Site = site;
            using (var md5 = System.Security.Cryptography.MD5.Create())
                DataStoreUuid = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(uuidSeed))).ToString();
            AddDevice(new SiteDevice(this, "1", "Lobby Camera", EntityType.Camera, EntityType.Microphone, EntityType.Speaker));
            AddDevice(new SiteDevice(this, "2", "Parking PTZ", EntityType.Camera, EntityType.PTZ));
            AddDevice(new SiteDevice(this, "3", "Door Relay", EntityType.DigitalInput, EntityType.DigitalOutput));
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
        public ITextSource GetTextSourceById(string id) => m_textSources.Find(t => t.TextSourceId == id);
        public IBookmark GetBookmarkById(string id) => m_bookmarks.Find(b => b.BookmarkId == id);
        public event UuidHandler DeviceListAdd;
        public event UuidHandler TextSourceAdd;
        public event UuidHandler TextSourceRemove;
        public event UuidHandler BookmarkAdd;
        public event UuidHandler BookmarkRemove;
        public event VoidHandler InfoChanged;

        internal List<SiteEvent> Events { get { lock (m_events) return new List<SiteEvent>(m_events); } }

        /// <summary>Connects a device: its entities and their motion and recording history join the store.</summary>
        protected void AddDevice(SiteDevice device)
        {
            lock (m_devices) m_devices.Add(device);
            lock (m_events)
            {
                foreach (IEntity e in device.Entities)
                    if (e.Type == EntityType.Camera)
                        for (int k = 0; k < 36; ++k)
                        {
                            DateTime t = Now.AddHours(-6).AddMinutes(10 * k + int.Parse(device.DeviceId));
                            m_events.AddRange(SiteEvent.Pair(e, EventCategory.Recording, EventType.RecordEvent, EventType.StopRecordingEvent, t.AddSeconds(-5), t.AddSeconds(60)));
                            m_events.AddRange(SiteEvent.Pair(e, EventCategory.Motion, EventType.MotionStart, EventType.MotionEnd, t, t.AddSeconds(45)));
                        }
                m_events.Sort((a, b) => a.TimeStamp.CompareTo(b.TimeStamp));
            }
            Site.Raise(() => { DeviceListAdd?.Invoke(device.DeviceId); InfoChanged?.Invoke(); });
        }

        protected void AddEvent(SiteEvent e) { lock (m_events) m_events.Add(e); }
        protected void RaiseInfoChanged() => Site.Raise(() => InfoChanged?.Invoke());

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
        public static TimeSpan LateDeviceDelay = TimeSpan.FromSeconds(2);
        readonly SiteLicense m_license = new SiteLicense();
        readonly List<IAlarm> m_alarms;
        Timer m_lateDevice;

        internal SiteNvr(SiteControlCenter site, IPAddress address, string name) : base(site, name + " " + address)
        {
            Name = name;
            Address = address;
            SiteAlarm alarm = new SiteAlarm(site, "Door forced", Now.AddMinutes(-20));
            m_alarms = new List<IAlarm> { alarm };
            AddEvent(new SiteEvent(null, EventCategory.Alarm, EventType.AlarmTriggered, alarm.TriggerTime, alarm.Name, true));
            m_license.CamerasInUse = Devices.Count(d => d.Entities.Any(e => e.Type == EntityType.Camera));
            m_lateDevice = new Timer(_ => ConnectLateDevice_(), null, LateDeviceDelay, Timeout.InfiniteTimeSpan);
        }

        void ConnectLateDevice_()
        {
            if (Site.Disposed) return;
            AddDevice(new SiteDevice(this, "4", "Loading Dock Camera", EntityType.Camera));
            m_license.CamerasInUse++;
            m_license.Raise(Site);
        }

        internal void Stop() => m_lateDevice.Dispose();

        public string Name { get; }
        public IPAddress Address { get; }
        public Version NvrSoftwareVersion => new Version(6, 14, 0, 0);
        public bool Authenticated { get; private set; }
        public string LastBackup { get; private set; } = "none";
        public List<IAlarm> Alarms => new List<IAlarm>(m_alarms);
        public ILicenseAbilities LicenseAbilities => m_license;
        public event BoolHandler AuthenticatedChanged;

        public LoginResult Login(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName)) return LoginResult.Failed;
            Authenticated = true;
            Site.Raise(() => AuthenticatedChanged?.Invoke(true));
            return LoginResult.Success;
        }

        public AvgError Logout()
        {
            Authenticated = false;
            Site.Raise(() => AuthenticatedChanged?.Invoke(false));
            return AvgError.Success;
        }

        public IEntity GetEntityById(string id) =>
            Devices.SelectMany(d => d.Entities).FirstOrDefault(e => e.DeviceId == id);

        public IAudioInStream CreateAudioInStream(IEntityCamera camera, FormatParams format) =>
            camera is SiteCamera c && c.Device.Entities.Any(e => e.Type == EntityType.Speaker) ? new SiteAudioIn() : null;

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

        internal SiteDevice(SiteDataStore store, string id, string name, params EntityType[] types)
        {
            DeviceId = id;
            Name = name;
            for (int i = 0; i < types.Length; ++i)
            {
                string entityId = id + "-" + i;
                string entityName = types[i] == EntityType.Camera ? name : name + " " + types[i];
                m_entities.Add(types[i] == EntityType.Camera ? new SiteCamera(this, entityId, entityName)
                    : types[i] == EntityType.PTZ ? new SitePtz(this, entityId, entityName)
                    : types[i] == EntityType.DigitalOutput ? new SiteOutput(this, entityId, entityName)
                    : new SiteEntity(this, types[i], entityId, entityName));
            }
        }

        public string DeviceId { get; }
        public string Name { get; }
        public bool Valid => true;
        public bool Connected => true;
        public List<IEntity> Entities => new List<IEntity>(m_entities);
        public IEntity GetEntityById(string id) => m_entities.Find(e => e.DeviceId == id);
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
    }

    public class SiteCamera : SiteEntity, IEntityCamera
    {
        internal SiteCamera(SiteDevice device, string id, string name) : base(device, EntityType.Camera, id, name) { }
        public string DisplayName => Name;
        public IEntityPtz GetControllingPtz() => Device.Entities.OfType<IEntityPtz>().FirstOrDefault();
    }

    public class SitePtz : SiteEntity, IEntityPtz
    {
        internal SitePtz(SiteDevice device, string id, string name) : base(device, EntityType.PTZ, id, name) { }
        public PtzEntityCapabilities Capabilities => PtzEntityCapabilities.SupportContinuousPtz | PtzEntityCapabilities.SupportContinuousZoom;
        public string LastCommand { get; private set; } = "";
        AvgError Do_(string command) { LastCommand = command; return AvgError.Success; }
        public AvgError MovePanTilt(PanTiltDirection d, float speed) => Do_("move " + d + " " + speed);
        public AvgError StopPanTilt() => Do_("stop pan/tilt");
        public AvgError StopZoom() => Do_("stop zoom");
        public AvgError MoveZoom(bool zoomIn) => Do_(zoomIn ? "zoom in" : "zoom out");
        public AvgError DoPtzPresetAction(PtzPresetAction action, byte preset) => Do_(action + " preset " + preset);
        public AvgError PtzRelativeFov(RectangleF rect) => rect.Width > 0 && rect.Height > 0 ? Do_("fov " + rect) : AvgError.Failure;
        public AvgError PtzContinuous(PtzMovement m, float pan, float tilt, float zoom) => Do_("continuous " + m);
    }

    public class SiteOutput : SiteEntity, IEntityDigitalOutput
    {
        internal SiteOutput(SiteDevice device, string id, string name) : base(device, EntityType.DigitalOutput, id, name) { }
        public int TriggerCount { get; private set; }
        public AvgError Trigger() { TriggerCount++; return AvgError.Success; }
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
        readonly SiteControlCenter m_site;
        internal SiteAlarm(SiteControlCenter site, string name, DateTime triggerTime) { m_site = site; Name = name; TriggerTime = triggerTime; }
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
            m_site.Raise(() => InfoChanged?.Invoke());
            return AvgError.Success;
        }

        public AvgError AddNote(string note)
        {
            if (string.IsNullOrEmpty(note)) return AvgError.Failure;
            Notes = Notes.Length == 0 ? note : Notes + "; " + note;
            m_site.Raise(() => InfoChanged?.Invoke());
            return AvgError.Success;
        }
    }

    public class SiteLicense : ILicenseAbilities
    {
        public int CameraChannels => 8;
        public int CamerasInUse { get; internal set; }
        public event VoidHandler InfoChanged;
        internal void Raise(SiteControlCenter site) => site.Raise(() => InfoChanged?.Invoke());
    }

    public class SiteEvent : IEvent
    {
        internal SiteEvent(IEntity source, EventCategory category, EventType type, DateTime time, string message, bool isStart)
        {
            Source = source; Category = category; Type = type; TimeStamp = time; IsStart = isStart;
            Name = source != null ? source.Name : "";
            Message = message;
        }

        internal static SiteEvent[] Pair(IEntity source, EventCategory category, EventType startType, EventType endType, DateTime start, DateTime end)
        {
            SiteEvent s = new SiteEvent(source, category, startType, start, startType + " on " + source.Name, true) { LinkMode = EventLinkMode.After };
            SiteEvent e = new SiteEvent(source, category, endType, end, endType + " on " + source.Name, false) { LinkMode = EventLinkMode.Before, Linked = s };
            s.Linked = e;
            return new[] { s, e };
        }

        internal IEntity Source { get; }
        internal SiteEvent Linked { get; private set; }
        internal bool IsStart { get; }
        public DateTime TimeStamp { get; }
        public EventType Type { get; }
        public EventCategory Category { get; }
        public EventLinkMode LinkMode { get; private set; }
        public string Name { get; }
        public string Message { get; }
        internal bool IsFrom(List<string> ids) =>
            ids == null || !ids.Any(id => id != "") || (Source is SiteEntity e && (ids.Contains(e.DeviceId) || ids.Contains(e.Device.DeviceId)));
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
    /// A query over a data store's event log or transactions. Each Execute delivers the next page of PageSize results on the
    /// stand-in's thread; the state stays InProgress while more pages remain, so the caller continues with another Execute.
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
                List<object> page = all.Skip(m_position).Take(PageSize).ToList();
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
            m_store.Site.Raise(() => ResultReceived?.Invoke(result, state));
        }

        static DateTime Utc_(DateTime t) => t.Kind == DateTimeKind.Utc ? t : t.ToUniversalTime();
        bool InRange_(DateTime t) => t >= Utc_(Start) && t <= Utc_(End);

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
                case QuerySearch.EventsActive: match = e => e.IsStart && (e.Linked == null || e.Linked.TimeStamp > now) && e.TimeStamp <= now; break;
                case QuerySearch.Recordings: match = e => InRange_(e.TimeStamp) && e.Category == EventCategory.Recording && e.IsFrom(Ids); break;
                default: return Timeline_();
            }
            List<object> results = new List<object>();
            foreach (SiteEvent e in m_store.Events.Where(match))
            {
                if (e.LinkMode != EventLinkMode.None && (e.LinkMode & LinkMode) == 0) continue;
                if (!InclLinked || e.Linked == null)
                    results.Add(new IQueryResultEvents.Result { originalEvent = e });
                else if (e.IsStart || !match(e.Linked))
                    results.Add(new IQueryResultEvents.Result { originalEvent = e, linkedEvent = e.Linked });
            }
            return results;
        }

        /// <summary>Motion and recording spans of the chosen devices, their starts rounded down to the bucket size.</summary>
        List<object> Timeline_()
        {
            long bucket;
            switch (Precision)
            {
                case TimelineEventPrecision.Exact: case TimelineEventPrecision.Milliseconds: bucket = 1; break;
                case TimelineEventPrecision.TimelineBucketSizeTenths: bucket = TimeSpan.TicksPerSecond / 10; break;
                default: bucket = TimeSpan.TicksPerSecond * (long)Math.Pow(10, Precision - TimelineEventPrecision.TimelineBucketSize1); break;
            }
            return m_store.Events
                .Where(e => e.IsStart && e.Linked != null && (e.Category == EventCategory.Motion || e.Category == EventCategory.Recording) && InRange_(e.TimeStamp) && e.IsFrom(Ids))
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
            serialized = string.Join("|", m_store.DataStoreUuid, Search, Utc_(Start).Ticks, Utc_(End).Ticks, (int)LinkMode, InclLinked,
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

    /// <summary>A simulated picture: colour gradients with a bar that moves with the timestamp, and the camera name.</summary>
    public class SiteFrame : IFrameImageRaw
    {
        readonly MediaCoding m_coding;
        readonly string m_label;

        public SiteFrame(Size size, PixelFormat defaultFormat, DateTime timestamp, MediaCoding coding = MediaCoding.Raw, string label = "")
        {
            Size = size; DefaultPixelFormat = defaultFormat; Timestamp = timestamp; m_coding = coding; m_label = label;
        }

        public Size Size { get; }
        public DateTime Timestamp { get; }
        public PixelFormat DefaultPixelFormat { get; }
        public bool Disposed { get; private set; }

        public byte[] GetAsArray(PixelFormat format, ushort stride)
        {
            int bpp = format == PixelFormat.PixelFormatGray8 ? 1 : format == PixelFormat.PixelFormatBgr24 ? 3 : 4;
            int rowBytes = Math.Max(stride, Size.Width * bpp);
            byte[] data = new byte[rowBytes * Size.Height];
            int bar = (int)(Timestamp.Ticks / TimeSpan.TicksPerSecond % 10) * Size.Width / 10;
            for (int y = 0; y < Size.Height; ++y)
                for (int x = 0; x < Size.Width; ++x)
                {
                    byte b = (byte)(x * 255 / Math.Max(1, Size.Width - 1)), g = (byte)(y * 255 / Math.Max(1, Size.Height - 1));
                    byte r = (byte)(Math.Abs(x - bar) < Size.Width / 20 ? 255 : 64);
                    int o = y * rowBytes + x * bpp;
                    if (bpp == 1) { data[o] = (byte)((r * 77 + g * 150 + b * 29) >> 8); continue; }
                    data[o] = b; data[o + 1] = g; data[o + 2] = r;
                    if (bpp == 4) data[o + 3] = 255;
                }
            return data;
        }

        public Bitmap ToBitmap()
        {
            Bitmap bmp = new Bitmap(Size.Width, Size.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(Point.Empty, Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);
            byte[] pixels = GetAsArray(PixelFormat.PixelFormatBgr24, (ushort)data.Stride);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bmp.UnlockBits(data);
            using (Graphics gr = Graphics.FromImage(bmp))
                gr.DrawString(m_label + " " + Timestamp.ToString("u"), SystemFonts.DefaultFont, Brushes.White, 4, 4);
            return bmp;
        }

        /// <summary>JPEG bytes for a JPEG stream, a small H.264 Annex-B access unit for an H.264 stream, else the raw pixels.</summary>
        public byte[] GetAsArray()
        {
            if ((m_coding & MediaCoding.Jpeg) != 0)
                using (Bitmap bmp = ToBitmap())
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            if ((m_coding & MediaCoding.H264EmbeddedIFrame) != 0)
                return new byte[] { 0, 0, 0, 1, 0x67, 0x42, 0xC0, 0x1E, 0, 0, 0, 1, 0x68, 0xCE, 0x3C, 0x80, 0, 0, 0, 1, 0x65, 0x88, 0x84, (byte)Timestamp.Second };
            return GetAsArray(DefaultPixelFormat, 0);
        }

        public void Dispose() => Disposed = true;
    }

    public class SiteStreamGroup : IStreamGroup
    {
        readonly DateTime m_created = DateTime.UtcNow;
        DateTime? m_position, m_start, m_end;
        internal SiteStreamGroup(PlaybackMode mode) { Mode = mode; }
        public PlaybackMode Mode { get; }
        public bool Playing { get; private set; }
        public bool Disposed { get; private set; }
        public AvgError Play() { if (Disposed) return AvgError.Failure; Playing = true; return AvgError.Success; }
        public AvgError SetCurrentPosition(DateTime position) { m_position = position; return AvgError.Success; }
        public AvgError SetCurrentPositionWithBounds(DateTime start, DateTime end, DateTime position)
        {
            if (start > end || position < start || position > end) return AvgError.Failure;
            m_start = start; m_end = end; m_position = position;
            return AvgError.Success;
        }
        /// <summary>Live groups show the present; playback groups advance from the position set.</summary>
        internal DateTime Now()
        {
            if (Mode == PlaybackMode.Live || m_position == null) return DateTime.UtcNow;
            DateTime t = m_position.Value + (DateTime.UtcNow - m_created);
            return m_end != null && t > m_end ? m_end.Value : t;
        }
        public void Dispose() { Disposed = true; Playing = false; }
    }

    public class SiteStreamCallback : IStreamCallback
    {
        readonly SiteCamera m_camera;
        readonly SiteStreamGroup m_group;
        internal SiteStreamCallback(SiteCamera camera, SiteStreamGroup group, MediaCoding coding) { m_camera = camera; m_group = group; StreamFrameType = coding; }
        public bool Enable { get; set; }
        public bool StreamPassThroughModeEnabled { get; set; }
        public MediaCoding StreamFrameType { get; set; }
        public Size OutputSize => new Size(320, 180);

        /// <summary>About ten frames a second while enabled; null after the timeout otherwise.</summary>
        public IFrame GetFrame(TimeSpan timeout)
        {
            if (!Enable || m_group.Disposed) { Thread.Sleep(timeout); return null; }
            Thread.Sleep(TimeSpan.FromMilliseconds(Math.Min(100, timeout.TotalMilliseconds)));
            return new SiteFrame(OutputSize, PixelFormat.PixelFormatBgr24, m_group.Now(), StreamFrameType, m_camera.Name);
        }
        public void Dispose() => Enable = false;
    }

    public class SiteStreamWindow : IStreamWindow
    {
        bool m_audio, m_audioOut;
        internal SiteStreamWindow(SiteCamera camera, SiteStreamGroup group) { Camera = camera; Group = group; }
        internal SiteCamera Camera { get; }
        internal SiteStreamGroup Group { get; }
        public bool Enable { get; set; } = true;
        public bool AudioPresent => Camera.Device.Entities.Any(e => e.Type == EntityType.Microphone);
        public bool AudioOutPresent => Camera.Device.Entities.Any(e => e.Type == EntityType.Speaker);
        public bool EnableAudio { get => m_audio; set => m_audio = value && AudioPresent; }
        public bool EnableAudioOut { get => m_audioOut; set => m_audioOut = value && AudioOutPresent; }
        public bool Disposed { get; private set; }
        public event VoidHandler AudioAvailable;
        public event VoidHandler AudioOutAvailable;
        internal SiteFrame Frame() => new SiteFrame(new Size(320, 180), PixelFormat.PixelFormatBgr24, Group.Now(), MediaCoding.Raw, Camera.Name);
        public void Dispose() { Disposed = true; m_audio = m_audioOut = false; }
    }

    public class SiteAudioIn : IAudioInStream
    {
        public long BytesReceived { get; private set; }
        public bool Disposed { get; private set; }
        public AvgError SendData(byte[] data)
        {
            if (Disposed) return AvgError.Failure;
            BytesReceived += data.Length;
            return AvgError.Success;
        }
        public void Dispose() => Disposed = true;
    }

    /// <summary>Paints the stream window's current simulated picture; there is no video decoder.</summary>
    public partial class ImagePanel
    {
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            e.Graphics.Clear(Color.Black);
            if (StreamWindow is SiteStreamWindow w && !w.Disposed)
                using (Bitmap bmp = w.Frame().ToBitmap())
                    e.Graphics.DrawImage(bmp, ClientRectangle);
            base.OnPaint(e);
        }
    }
}
