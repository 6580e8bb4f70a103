/*
 * Queries a video item's sequence data source for motion and recording sequences in a
 * Unix-millisecond window and turns them into ClipInfoResponse rows tagged "event" or
 * "continuous", sorted by start time. The constructor assigns through the Item property, which
 * opens a SequenceDataSource and sets the two support flags. SetShowTime reads those flags.
 * Results go into _clipInfoResponse. That list is created once in the constructor and only added
 * to, so a second call on the same instance returns the earlier rows as well.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VideoOS.Platform;
using VideoOS.Platform.Data;

namespace proxyServer.Milestone
{
    public class ClipInfo
    {
        private DateTime _startTime;
        private DateTime _endTime;
        private bool _isRequestInProgress;
        private bool _isMotionSequencesSupported;
        private bool _isRecordingSequencesSupported;
        private Item _item;

        private SequenceDataSource _dataSource;
        private Collection<SequenceData> _cacheRecordings = new Collection<SequenceData>();
        private List<ClipInfoResponse> _clipInfoResponse;
        string _camId, _deviceID, _sensorId;
        public ClipInfo(string deviceID, Item item, string camId,string sensorId)
        {            
            // Sets a process-wide option on the shared EnvironmentManager each time an instance is
            // built, not just for this item.
            EnvironmentManager.Instance.EnvironmentOptions["HardwareDecodingMode"] = "Auto";
            _cacheRecordings = new Collection<SequenceData>();
            // Assigns through the property rather than the field, so the data source is opened and
            // the sequence-type flags are computed.
            Item = item;
            _camId = camId;
            _clipInfoResponse = new List<ClipInfoResponse>();
            _deviceID = deviceID;
            _sensorId = sensorId;
        }
        /// <summary>
        /// Replacing the item closes any open data source before opening a new one. A null value
        /// leaves no data source, so the public SetShowTime returns null.
        /// </summary>
        public Item Item
        {
            get { return _item; }
            set
            {
                _item = value;
                if (_dataSource != null)
                {
                    _dataSource.Close();
                    _dataSource = null;
                }
                if (value != null)
                {
                    _dataSource = new SequenceDataSource(value);
                    // The flags are reset and recomputed from the types the new source reports, so
                    // they never carry over from a previous item.
                    List<DataType> types = _dataSource.GetTypes();
                    _isMotionSequencesSupported = false;
                    _isRecordingSequencesSupported = false;
                    foreach (var type in types)
                    {
                        if (type.Id == DataType.SequenceTypeGuids.RecordingSequence)
                        {
                            _isRecordingSequencesSupported = true;                            
                        }
                        if (type.Id == DataType.SequenceTypeGuids.MotionSequence)
                        {
                            _isMotionSequencesSupported = true;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Takes Unix milliseconds. Returns null when no item or data source is set; otherwise it
        /// returns the accumulated, sorted list.
        /// </summary>
        public List<ClipInfoResponse> SetShowTime(long startTime,long endTime)
        {
            if (_item != null && _dataSource != null)
            {
                return SetShowTime(0, startTime, endTime);
            }
            return null;
        }

        private List<ClipInfoResponse> SetShowTime(long offset, long startTime, long endTime)
        {
            // An offset-zero DateTimeOffset yields a DateTime of Unspecified kind, which
            // ToLocalTime treats as UTC. So 0 ms becomes the local clock time of the Unix epoch,
            // and ToUniversalTime below converts it back.
            var startOffset = DateTimeOffset.FromUnixTimeMilliseconds(startTime);
            DateTimeOffset endOffset = DateTimeOffset.FromUnixTimeMilliseconds(endTime);
            _startTime = startOffset.DateTime.ToLocalTime();
            _endTime = endOffset.DateTime.ToLocalTime();
            List<object> motionList = new List<object>();
            List<object> recordingList = new List<object>();
            
            // The flag is set and cleared within each call. If GetData throws, it stays set, and
            // later calls skip both queries and return only what was already collected.
            if (!_isRequestInProgress)
            {
                var diff = TimeSpan.FromHours(1);
                // The window length replaces the one-hour default. For example, start 0 and end
                // 3,600,000 ms give a one-hour diff.
                diff = _endTime - _startTime;
                _isRequestInProgress = true;
                if (_isMotionSequencesSupported)
                {
                    // Asks for nothing before the start and for at most 300 sequences within diff
                    // after it.
                    motionList = _dataSource.GetData(_startTime.ToUniversalTime(), TimeSpan.FromSeconds(0), 0, diff, 300, DataType.SequenceTypeGuids.MotionSequence);
                }

                // Both branches request TimelineRecording, so recording data is queried whether or
                // not the flag is set.
                if (_isRecordingSequencesSupported)
                {
                    recordingList = _dataSource.GetData(_startTime.ToUniversalTime(), TimeSpan.FromSeconds(0), 0, diff, 300, DataType.SequenceTypeGuids.TimelineRecording);
                   
                }
                else
                {
                    recordingList = _dataSource.GetData(_startTime.ToUniversalTime(), TimeSpan.FromSeconds(0), 0, diff, 300, DataType.SequenceTypeGuids.TimelineRecording);
                }
            }

            // Each element is cast to EventData. new DateTimeOffset(DateTime) takes its offset
            // from the DateTime's kind, so the millisecond value depends on whether the source
            // returns UTC or local times.
            foreach (SequenceData sequenceData in motionList)
            {
                ClipInfoResponse clipInfo = new ClipInfoResponse()
                {
                    camid = _camId,                    
                    sensorid = _sensorId
                };
                DateTimeOffset startDateTimeOffset = new DateTimeOffset(((EventData)sequenceData).EventSequence.StartDateTime);                 
                clipInfo.starttime = startDateTimeOffset.ToUnixTimeMilliseconds();
                DateTimeOffset endDateTimeOffset = new DateTimeOffset(((EventData)sequenceData).EventSequence.EndDateTime);                
                clipInfo.endtime = endDateTimeOffset.ToUnixTimeMilliseconds();
                clipInfo.identifier = _deviceID;
                clipInfo.recordtype = "event";
                _clipInfoResponse.Add(clipInfo);
            }

            foreach (SequenceData sequenceData in recordingList)
            {
                _cacheRecordings.Add(sequenceData);               
                ClipInfoResponse clipInfo = new ClipInfoResponse()
                {
                    camid = _camId,                    
                    sensorid = _sensorId
                };
                DateTimeOffset startDateTimeOffset = new DateTimeOffset(((EventData)sequenceData).EventSequence.StartDateTime);                
                clipInfo.starttime = startDateTimeOffset.ToUnixTimeMilliseconds();
                DateTimeOffset endDateTimeOffset = new DateTimeOffset(((EventData)sequenceData).EventSequence.EndDateTime);                
                clipInfo.endtime = endDateTimeOffset.ToUnixTimeMilliseconds();
                clipInfo.identifier = _deviceID;
                clipInfo.recordtype = "continuous";
                _clipInfoResponse.Add(clipInfo);
            }
            
            _isRequestInProgress = false;
            // Sorting by start time interleaves event and continuous rows chronologically.
            // List.Sort is unstable, so rows with equal starts can come out in any order.
            _clipInfoResponse.Sort((ClipInfoResponse first, ClipInfoResponse second) => first.starttime.CompareTo(second.starttime));
            return _clipInfoResponse;
        }
               
    }

    /// <summary>
    /// One clip row. starttime and endtime are Unix milliseconds stored as double, and recordtype
    /// is "event" or "continuous" as set by ClipInfo.
    /// </summary>
    public class ClipInfoResponse
    {
        public string camid;
        public double starttime;
        public double endtime;
        public string identifier;
        public string recordtype;       
        public string sensorid;
    }
}
