/*
 * Shapes for the JSON file list that ClipInfo's search callback deserializes with Newtonsoft.Json.
 * A positive FileSize gates reading FileList, and ClipInfo copies StartTime and EndTime from each
 * item.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using VideoOS.Platform;

namespace proxyServer.DorderixProConnect
{
    public class SearchFileRoot
    {
        public List<SearchFileListItem> FileList { get; set; }
        public int FileSize { get; set; }
    }

    public class SearchFileListItem
    {
        public int Crypt  { get; set; }
        public string EndTime  { get; set; }
        public int FileSource { get; set; }
        public string KeyCheckSum { get; set; }
        public string ServerIP { get; set; }
        public string StartTime { get; set; }
        public int StorageVersion  { get; set; }
        public int VideoType  { get; set; }

    }
}
