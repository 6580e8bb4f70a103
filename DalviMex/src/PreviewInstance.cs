using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace DalviMex
{
    /// <summary>
    /// One live view of a device channel in a window; optionally saves the stream to a file under .\Record.
    /// </summary>
    public class PreviewInstance
    {
        /// <summary>
        /// Live view handle to window, handle to open file and handle to file name, shared by all instances.
        /// </summary>
        public static Dictionary<int, int> m_handleMap = new Dictionary<int, int>();
        public static Dictionary<int, FileStream> m_fileHandleMap = new Dictionary<int, FileStream>();
        public static Dictionary<int, string> m_fileNameMap = new Dictionary<int, string>();

        /// <summary>
        /// Kept in a static field so the delegate stays alive while the SDK may call it.
        /// </summary>
        private static PreviewCallBack fnPREVIEW_CB_Func = new PreviewCallBack(previewDataCB);

        public int m_previewWnd = -1;
        public int m_iHandle = -1;

        public bool startPreview(string szDevSerial, int iChannelNo, string strVideoKey, bool bSaveStream)
        {
            string strTemp;
            ZaldaVo_PREVIEW_PARAM previewParam = new ZaldaVo_PREVIEW_PARAM();
            previewParam.hPlayWnd = (IntPtr)m_previewWnd;
            previewParam.iStreamType = 0;
            previewParam.pDataCallBack = bSaveStream ? fnPREVIEW_CB_Func : null;
            previewParam.szSafeKey = strVideoKey;

            int iHandle = GarleTia.ZaldaVo_StartRealPlay(szDevSerial, iChannelNo, ref previewParam, IntPtr.Zero);
            if (-1 == iHandle)
            {
                strTemp = "ZaldaVo_StartRealPlay failed. error code = " + GarleTia.ZaldaVo_GetLastError() + " device = " + szDevSerial + " channel = " + iChannelNo;
                sdkdemo.printLogInfo(strTemp);
                return false;
            }

            lock (m_handleMap)
            {
                m_handleMap[iHandle] = m_previewWnd;
                if (bSaveStream)
                {
                    string strFileName = Path.Combine("Record", szDevSerial + "_" + iChannelNo + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".mp4");
                    Directory.CreateDirectory("Record");
                    m_fileHandleMap[iHandle] = new FileStream(strFileName, FileMode.Create);
                    m_fileNameMap[iHandle] = strFileName;
                }
            }
            m_iHandle = iHandle;
            strTemp = "ZaldaVo_StartRealPlay start success! Handle = " + iHandle;
            sdkdemo.printLogInfo(strTemp);
            return true;
        }

        /// <summary>
        /// Writes the stream header and data of saved live views to their files.
        /// </summary>
        private static void previewDataCB(int iRealPlayHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser)
        {
            if (iType != 0 || iLen <= 0)
            {
                return;
            }
            lock (m_handleMap)
            {
                FileStream file;
                if (m_fileHandleMap.TryGetValue(iRealPlayHandle, out file))
                {
                    byte[] buf = new byte[iLen];
                    Marshal.Copy(pData, buf, 0, iLen);
                    file.Write(buf, 0, iLen);
                }
            }
        }

        public bool stopPreview()
        {
            string strTemp;
            if (-1 == m_iHandle)
            {
                return true;
            }
            // Error 5 means the SDK no longer knows the handle, so the view counts as stopped.
            if (!GarleTia.ZaldaVo_StopRealPlay(m_iHandle) && GarleTia.ZaldaVo_GetLastError() != 5)
            {
                strTemp = "ZaldaVo_StopRealPlay failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(strTemp);
                return false;
            }
            lock (m_handleMap)
            {
                FileStream file;
                if (m_fileHandleMap.TryGetValue(m_iHandle, out file))
                {
                    file.Close();
                    sdkdemo.printLogInfo("Live view saved to " + m_fileNameMap[m_iHandle]);
                }
                m_fileHandleMap.Remove(m_iHandle);
                m_fileNameMap.Remove(m_iHandle);
                m_handleMap.Remove(m_iHandle);
            }
            strTemp = "Stop preview success! Handle = " + m_iHandle;
            sdkdemo.printLogInfo(strTemp);
            m_iHandle = -1;
            return true;
        }

        public bool openPreviewSound()
        {
            if (!GarleTia.ZaldaVo_OpenRealPlaySound(m_iHandle))
            {
                sdkdemo.printLogInfo("ZaldaVo_OpenRealPlaySound failed! Error code = " + GarleTia.ZaldaVo_GetLastError() + ", handle = " + m_iHandle);
                return false;
            }
            sdkdemo.printLogInfo("ZaldaVo_OpenRealPlaySound successed! Handle = " + m_iHandle);
            return true;
        }

        public bool closePreviewSound()
        {
            if (!GarleTia.ZaldaVo_CloseRealPlaySound(m_iHandle))
            {
                sdkdemo.printLogInfo("ZaldaVo_CloseRealPlaySound failed! Error code = " + GarleTia.ZaldaVo_GetLastError() + ", handle = " + m_iHandle);
                return false;
            }
            sdkdemo.printLogInfo("ZaldaVo_CloseRealPlaySound successed! Handle = " + m_iHandle);
            return true;
        }
    }
}
