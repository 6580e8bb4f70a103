/*
 * Holds the values tied to one streaming handle, along with an output stream and writer that
 * Dispose closes. _DorderixCustomParameter is a plain pair of string properties.
 */
using VideoOS.Platform;
using System;
using System.IO;

namespace proxyServer
{
    /// <summary>
    /// Camera realted parameter info
    /// </summary>
    public class HandleFields : IDisposable
    {
        /// <summary>
        /// M_File and M_Bw start null, so a caller has to assign them after construction before
        /// anything can be written.
        /// </summary>
        public HandleFields(int handle, int channelId, string streamingIdentifier, string infoData, string callBackURL)
        {
            HandleId = handle;
            ChannelId = channelId;
            M_File = null;
            M_Bw = null;
            StreamingIdentifier = streamingIdentifier;
            InfoData = infoData;
            CallBackURL = callBackURL;
        }

        public int HandleId { get; set; }
        public int ChannelId { get; set; }
        public string StreamingIdentifier { get; set; }
        public string InfoData { get; set; }
        public Stream M_File { get; set; }
        public BinaryWriter M_Bw { get; set; }
        public string CallBackURL { get; set; }

        /// <summary>
        /// Closes the writer before the stream it wraps and clears both, so a repeat call only
        /// resets HandleId again. A HandleId of -1 marks the object as released.
        /// </summary>
        public void Dispose()
        {
            M_Bw?.Close();
            M_File?.Close();
            M_Bw = null;
            M_File = null;
            HandleId = -1;
        }
    }

    public class _DorderixCustomParameter
    {
        public string arcID { get; set; }
        public string arcKey { get; set; }
        public _DorderixCustomParameter()
        {
        }
    }    
}
