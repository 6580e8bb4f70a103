/*
 * Holds the reply to a search by time: a list of recording files or slices and a count of the
 * items in that list.
 */
using System.Collections.Generic;

namespace proxyServer.DorderixProConnect.Models
{
    public class SearchFileRoot
    {
        #region | -------------------------------- properties & variables ------------------------------------ |

        /// <summary>
        /// 请求 SearchByTime接口类型的回复
        /// </summary>
        public List<SearchFileListItem> FileList { get; set; }

        /// <summary>
        /// List 中共有多少个 SearchFileListItem 对象（即录像文件或者录像切片数量）
        /// </summary>
        public int FileSize { get; set; }

        #endregion
    }
}
