// Stand-in for the AvigilonDotNet SDK's NVR queries (types in AvigilonDotNet.cs), proxy side; not the vendor's code.
// The NVR's record over the last 24 hours: motion on Cam1 at every full 10 minutes (UTC) and on Cam2 two minutes later, 30 s each
// (timeline: Motion category MotionStart/MotionEnd pairs; event log: Device category DeviceMotionStart/DeviceMotionStop), an alarm
// "Cam1 Alarm" triggered at every full hour, and continuous recording. A query runs on its own thread after Execute: it raises
// ResultReceived page by page (InProcess) and ends with the last page in state Complete.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AvigilonDotNet
{
    internal partial class Recorder
    {
        static readonly TimeSpan s_motionEvery = TimeSpan.FromMinutes(10), s_motionLength = TimeSpan.FromSeconds(30);

        internal static DateTime RecordedFrom => DateTime.UtcNow.AddHours(-24);
        internal static bool IsRecorded(DateTime t) => t >= RecordedFrom && t <= DateTime.UtcNow.AddSeconds(1);

        /// <summary>The motion periods of the cameras that overlap [from, to) and have ended.</summary>
        IEnumerable<(Camera camera, DateTime start)> Motions(DateTime from, DateTime to, List<string> deviceIds = null)
        {
            var now = DateTime.UtcNow;
            foreach (var camera in Cameras.Where(c => deviceIds == null || deviceIds.Contains(c.DeviceId)))
            {
                var offset = TimeSpan.FromMinutes(2 * camera.Index);
                var first = Utc(from) - s_motionLength - offset;
                var t = new DateTime(first.Ticks - first.Ticks % s_motionEvery.Ticks, DateTimeKind.Utc) + offset;
                for (; t < Utc(to); t += s_motionEvery)
                    if (t + s_motionLength > Utc(from) && t >= RecordedFrom && t + s_motionLength <= now) yield return (camera, t);
            }
        }

        List<RecorderEvent> EventLog(DateTime from, DateTime to, Func<RecorderEvent, bool> filter)
        {
            var events = new List<RecorderEvent>();
            foreach (var (camera, start) in Motions(from, to))
            {
                events.Add(new RecorderEvent(start, EventType.DeviceMotionStart, EventCategory.Device, camera.DeviceId, camera.Name + " motion started"));
                events.Add(new RecorderEvent(start + s_motionLength, EventType.DeviceMotionStop, EventCategory.Device, camera.DeviceId, camera.Name + " motion stopped"));
            }
            var hour = new DateTime(RecordedFrom.Ticks - RecordedFrom.Ticks % TimeSpan.TicksPerHour, DateTimeKind.Utc).AddHours(1);
            for (; hour <= DateTime.UtcNow; hour = hour.AddHours(1))
                events.Add(new RecorderEvent(hour, EventType.AlarmTriggered, EventCategory.Alarm, null, "Alarm Cam1 Alarm triggered", "Cam1 Alarm"));
            return events.Where(e => e.TimeStamp >= Utc(from) && e.TimeStamp < Utc(to) && filter(e)).OrderBy(e => e.TimeStamp).ToList();
        }

        IQuery Events(QuerySearch search, DateTime from, DateTime to, Func<RecorderEvent, bool> filter)
        {
            return new Query(this, search, () => EventLog(from, to, filter).Select(e => new IQueryResultEvents.Result { originalEvent = e }));
        }

        static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

        public IQuery QueryEventsAll(EventLinkMode linkMode, bool inclLinked) => Events(QuerySearch.EventsAll, RecordedFrom, DateTime.UtcNow.AddSeconds(1), e => true);
        public IQuery QueryEventsTimeStamp(DateTime startTimeUtc, DateTime endTimeUtc, EventLinkMode eventFilter, bool indexFilter) => Events(QuerySearch.EventsTimeStamp, startTimeUtc, endTimeUtc, e => true);
        public IQuery QueryEventsType(DateTime start, DateTime end, EventLinkMode linkMode, bool inclLinked, List<EventType> types) => Events(QuerySearch.EventsType, start, end, e => types.Contains(e.Type));
        public IQuery QueryEventsCategory(DateTime start, DateTime end, EventLinkMode linkMode, bool inclLinked, List<EventCategory> categories, List<EventType> filteredTypes) =>
            Events(QuerySearch.EventsCategory, start, end, e => categories.Contains(e.Category) && (filteredTypes == null || filteredTypes.Count == 0 || filteredTypes.Contains(e.Type)));
        public IQuery QueryEventsDeviceId(DateTime start, DateTime end, EventLinkMode linkMode, bool inclLinked, List<string> deviceIds) => Events(QuerySearch.EventsDeviceId, start, end, e => deviceIds.Contains(e.DeviceId));
        public IQuery QueryEventsActive() => Events(QuerySearch.EventsActive, DateTime.UtcNow - s_motionLength, DateTime.UtcNow, e => e.Type == EventType.DeviceMotionStart);
        public IQuery QueryTransactions(DateTime start, DateTime end, List<string> textSourceIds) => new Query(this, QuerySearch.TextTransactions, null);

        public IQuery QueryTimelineEvents(DateTime start, DateTime end, List<string> deviceIds, TimelineEventPrecision precision)
        {
            return new Query(this, QuerySearch.Timeline, () => Motions(start, end, deviceIds).Select(m => new IQueryResultEvents.Result
            {
                originalEvent = new RecorderEvent(m.start, EventType.MotionStart, EventCategory.Motion, m.camera.DeviceId, m.camera.Name + " motion"),
                linkedEvent = new RecorderEvent(m.start + s_motionLength, EventType.MotionEnd, EventCategory.Motion, m.camera.DeviceId, m.camera.Name + " motion")
            }));
        }

        public IQuery QueryRecordingEvents(DateTime start, DateTime end, List<string> deviceIds)
        {
            DateTime from = Utc(start) > RecordedFrom ? Utc(start) : RecordedFrom, to = Utc(end) < DateTime.UtcNow ? Utc(end) : DateTime.UtcNow;
            return new Query(this, QuerySearch.Recordings, () => from >= to ? Enumerable.Empty<IQueryResultEvents.Result>() :
                Cameras.Where(c => deviceIds.Contains(c.DeviceId)).Select(c => new IQueryResultEvents.Result
                {
                    originalEvent = new RecorderEvent(from, EventType.RecordContinuous, EventCategory.Recording, c.DeviceId, c.Name + " recording"),
                    linkedEvent = new RecorderEvent(to, EventType.StopRecordingContinuous, EventCategory.Recording, c.DeviceId, c.Name + " recording")
                }));
        }
    }

    internal class RecorderEvent : IEvent
    {
        public RecorderEvent(DateTime timeStamp, EventType type, EventCategory category, string deviceId, string message, string alarmName = null)
        {
            TimeStamp = timeStamp;
            Type = type;
            Category = category;
            DeviceId = deviceId;
            Message = message;
            AlarmName = alarmName;
        }

        public DateTime TimeStamp { get; }
        public EventType Type { get; }
        public EventCategory Category { get; }
        public EventLinkMode LinkMode => EventLinkMode.None;
        public string Name => Type.ToString();
        public string Message { get; }
        public string DeviceId { get; }
        public string AlarmName { get; }
    }

    internal class EventsResult : IQueryResultEvents
    {
        public EventsResult(List<IQueryResultEvents.Result> results) { Results = results; }
        public QueryResultType Type => QueryResultType.Events;
        public List<IQueryResultEvents.Result> Results { get; }
    }

    internal class TransactionsResult : IQueryResultTransactions
    {
        public QueryResultType Type => QueryResultType.Transactions;
        public List<ITransaction> Results { get; } = new List<ITransaction>();
    }

    internal class Query : IQuery
    {
        const int PageSize = 50;
        readonly Recorder m_nvr;
        readonly Func<IEnumerable<IQueryResultEvents.Result>> m_run;
        readonly List<IQueryResult> m_results = new List<IQueryResult>();
        readonly ManualResetEventSlim m_done = new ManualResetEventSlim();
        volatile int m_state = (int)QueryState.Pending;

        /// <summary>run gives the event results; null makes a transaction query (this NVR has no text sources).</summary>
        public Query(Recorder nvr, QuerySearch search, Func<IEnumerable<IQueryResultEvents.Result>> run)
        {
            m_nvr = nvr;
            Search = search;
            m_run = run;
        }

        public event QueryResultHandler ResultReceived;
        public event VoidHandler ErrorOccurred;
        public QuerySearch Search { get; }
        public QueryState State => (QueryState)m_state;

        public AvgError Execute()
        {
            if (State != QueryState.Pending) return AvgError.Failure;
            if (!m_nvr.LoggedIn) return AvgError.NotConnected;
            m_state = (int)QueryState.Executing;
            Sim.Background(Run);
            return AvgError.Success;
        }

        void Run()
        {
            var pages = new List<IQueryResult>();
            if (m_run == null) pages.Add(new TransactionsResult());
            else
            {
                var all = m_run().ToList();
                for (int i = 0; i < all.Count || pages.Count == 0; i += PageSize)
                    pages.Add(new EventsResult(all.Skip(i).Take(PageSize).ToList()));
            }
            for (int i = 0; i < pages.Count; i++)
            {
                if (State == QueryState.Cancelled) break;
                lock (m_results) m_results.Add(pages[i]);
                bool last = i == pages.Count - 1;
                if (last) m_state = (int)QueryState.Complete;
                ResultReceived?.Invoke(pages[i], last ? QueryState.Complete : QueryState.InProcess);
            }
            m_done.Set();
        }

        public AvgError Cancel()
        {
            if (State == QueryState.Complete) return AvgError.Failure;
            m_state = (int)QueryState.Cancelled;
            m_done.Set();
            return AvgError.Success;
        }

        public List<IQueryResult> GetQueryResults(bool wait)
        {
            if (wait && State != QueryState.Pending) m_done.Wait();
            lock (m_results) return new List<IQueryResult>(m_results);
        }
    }
}
