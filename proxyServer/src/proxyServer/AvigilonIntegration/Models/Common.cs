#nullable disable
using AvigilonDotNet;
using System;
using System.Collections.Generic;
using System.Threading;

namespace proxyServer.AvigilonIntegration.Models
{
    /// <summary>
    /// DisplayPanel holds display information for a streaming camera
    /// Encapsulates ImagePanel and Stream objects for streaming operations
    /// </summary>
    public class DisplayPanel
    {
        public AvigilonDotNet.ImagePanel ImagePanel { get; set; }
        public IStreamWindow Stream { get; set; }
        public IEntity StreamEntity { get; set; }

        public DisplayPanel(
            ImagePanel imagePanel,
            IStreamWindow stream,
            IEntity streamEntity)
        {
            ImagePanel = imagePanel;
            Stream = stream;
            StreamEntity = streamEntity;
        }
    }

    /// <summary>
    /// Event filter configuration for discriminating which events to process
    /// Supports filtering by event type, category, time range, and polling interval
    /// </summary>
    public class EventFilterConfig
    {
        /// <summary>
        /// Event types to listen for
        /// Example: "Motion", "VideoLoss", "Tampering"
        /// If empty, all event types are allowed
        /// </summary>
        public Dictionary<string, bool> EventTypes { get; set; } = new Dictionary<string, bool>();

        /// <summary>
        /// Event categories to listen for
        /// Example: "Security", "Video", "System"
        /// If empty, all categories are allowed
        /// </summary>
        public Dictionary<string, bool> EventCategories { get; set; } = new Dictionary<string, bool>();

        public bool ContinuousPolling { get; set; } = false;
        /// <summary>
        /// Value in seconds; 120 gives one poll every two minutes.
        /// </summary>
        public int PollingIntervalSeconds { get; set; } = 120;

        /// <summary>
        /// Optional start time for historical event queries
        /// </summary>
        public DateTime? StartTime { get; set; } = null;

        /// <summary>
        /// Optional end time for historical event queries
        /// </summary>
        public DateTime? EndTime { get; set; } = null;

        /// <summary>
        /// Check if an event should be processed based on configuration
        /// </summary>
        public bool ShouldProcessEvent(EventType eventType, EventCategory category)
        {
            // If no filters are configured, allow all events
            if ((EventTypes == null || EventTypes.Count == 0) &&
                (EventCategories == null || EventCategories.Count == 0))
            {
                return true;
            }

            // Check event type filter
            string eventTypeName = eventType.ToString();
            // Both filters must pass when both are set; keys are compared with the dictionary's
            // default comparer, which is case-sensitive, against the enum's ToString name.
            if (EventTypes?.Count > 0)
            {
                if (!EventTypes.TryGetValue(eventTypeName, out var isAllowed) || !isAllowed)
                {
                    return false;
                }
            }

            // Check category filter
            string categoryName = category.ToString();
            if (EventCategories?.Count > 0)
            {
                if (!EventCategories.TryGetValue(categoryName, out var isAllowed) || !isAllowed)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Internal managed AvigilonLivestreamSession to track live stream state
    /// </summary>
    internal class LiveStreamSession
    {
        public string StreamIdentifier { get; set; }
        public string CameraUuid { get; set; }
        public IStreamGroup StreamGroup { get; set; }
        public IStreamCallback StreamCallback { get; set; }
        public Thread FrameGrabThread { get; set; }
        public TCPHelper TcpHelper { get; set; }
        public IEntityCamera CameraEntity { get; set; }
        public IAvigilonControlCenter ControlCenter { get; set; }
        public bool Running { get; set; }
        public IStreamWindow Stream { get; set; }
        public MediaCoding MediaCoding { get; set; }
    }

    /// <summary>
    /// Internal managed AvigilonPlaybackSession to track playback session state
    /// </summary>
    internal class PlaybackSession
    {
        public string PlaybackId { get; set; }
        public string CameraId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public IStreamGroup StreamGroup { get; set; }
        public IStreamCallback StreamCallback { get; set; }
        public TCPHelper TcpHelper { get; set; }
        public Thread FrameThread { get; set; }
        public bool Running { get; set; }
    }
}
