/*
 * Models a file search result: a FileSize count and a list of items, each with start time, end
 * time, checksum and server IP as strings plus several int fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace DalviMex
{
    public class SearchFileListItem
    {
        public int Crypt { get; set; }
        public string EndTime { get; set; }
        public int FileSource { get; set; }
        public string KeyCheckSum { get; set; }
        public string ServerIP { get; set; }
        public string StartTime { get; set; }
        public int StorageVersion { get; set; }
        public int VideoType { get; set; }
    }

    public class SearchFileRoot
    {
        public List<SearchFileListItem> FileList { get; set; }
        public int FileSize { get; set; }
    }
}
