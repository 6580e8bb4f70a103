/*
 * Wraps one voice-talk stream session on a device channel through GarleTia. Each instance takes a
 * number from a static counter in its constructor. startVoiceTalkStreamTransport opens the
 * session, sendStream pushes audio, and stopVoiceTalkStreamTransport ends it. The static
 * m_handleMap records instance number to handle for each running session. An m_iHandle of -1 marks
 * an instance with no session, and stop and send then refuse to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace proxyServer.DorderixProConnect
{
    public class VoiceTalkStreamTransportInstance
    {
        /// <summary>
        /// Locked on itself by start and stop; it holds one entry per instance with a live session.
        /// </summary>
        public static Dictionary<int, int> m_handleMap = new Dictionary<int, int>(); //Instabce Number - Handle

        /// <summary>
        /// Static so the delegate passed to native code stays reachable; all instances share it.
        /// </summary>
        private static VoiceTalkStreamTransportCallBack fnVOICETALK_CB_Func = new VoiceTalkStreamTransportCallBack(fnVoiceTalkMsgCallBack);

        private static int m_iInstanceCount = 0;  //Record the number of instances
        public int m_iHandle = -1;//Voice talk handle
        public int m_iStreamType = -1;//Voice talk stream type
        public int m_iInstanceNum = -1;//Voice talk instance number

        public VoiceTalkStreamTransportInstance()
        {
            // Numbering starts at 1: the first instance gets 1, the second 2, and so on.
            m_iInstanceNum = m_iInstanceCount = m_iInstanceCount + 1;
        }

        public static void fnVoiceTalkMsgCallBack(int iVoiceTalkHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser)
        {
            // The subtype is compared with INS_VOICETALK_EXCEPTION, whose value is 18, because
            // INS_DOWNLOAD_START is 13 and the following members count up from it. Type 0 subtype
            // 2 marks received stream data; every other combination returns at once.
            if (1 == iType && Convert.ToInt32(MessageType.INS_VOICETALK_EXCEPTION) == iSubType)
            {
                String exceptionInfo = "VoiceTalk exception. Error code = " + GarleTia.ZaldaVo_GetLastError();
                return;
            }
            else if (0 == iType && 2 == iSubType)
            {
                String strMsg = "VoiceTalk stream resive. size = " + iLen;

            }
            else
            {
                return;
            }
        }


        public bool startVoiceTalkStreamTransport(string szDevSerial, int iChannelNo)
        {
            ZaldaVo_VOICETALK_STREAMTRANS_PARAM stVoiceTalkParam = new ZaldaVo_VOICETALK_STREAMTRANS_PARAM();
            stVoiceTalkParam.pCallBack = fnVOICETALK_CB_Func;
            stVoiceTalkParam.iChannelNo = iChannelNo;
            int iSurpportStreamType = 1;
            m_iStreamType = -1;
            // The supported stream type 1 is passed as the pointer value itself. m_iStreamType was
            // reset to -1 just before, so it holds only what this call reports.
            m_iHandle = GarleTia.ZaldaVo_StartVoiceTalkStreamTransport(szDevSerial, ref stVoiceTalkParam, new IntPtr(iSurpportStreamType), ref m_iStreamType);
            if (-1 == m_iHandle)
            {
                Console.WriteLine("ZaldaVo_StartVoiceTalkStreamTransport failed. Error code = " + GarleTia.ZaldaVo_GetLastError() + " szDevSerial = " + szDevSerial);
                return false;
            }

            lock (m_handleMap)
            {
                // Restarting the same instance replaces its earlier entry instead of making Add
                // throw.
                if (m_handleMap.Keys.Contains(m_iInstanceNum))
                {
                    m_handleMap.Remove(m_iInstanceNum);
                }
                m_handleMap.Add(m_iInstanceNum, m_iHandle);

            }
            Console.WriteLine("ZaldaVo_StartVoiceTalkStreamTransport start success! VoiceTalk handle =" + m_iHandle);
            return true;
        }
         
        public bool stopVoiceTalkStreamTransport()
        {
            if (-1 == m_iHandle)
            {
                Console.WriteLine("VoiceTalk stream transport has stopped");
                return false;
            }
            // The map entry is dropped before the native stop. After a failed stop the entry is
            // gone but m_iHandle stays set, so the stop can be retried.
            lock (m_handleMap)
            {
                if (m_handleMap.Keys.Contains(m_iInstanceNum))
                {
                    m_handleMap.Remove(m_iInstanceNum);
                }
            }

            Console.WriteLine("Stop voicetalk stream transport handle = " + m_iHandle);
            if (!GarleTia.ZaldaVo_StopVoiceTalkStreamTransport(m_iHandle))
            {
                // Error code 5 counts as success here and in sendStream: the handle is cleared, or
                // sending continues.
                if (GarleTia.ZaldaVo_GetLastError() != 5)
                {
                    Console.WriteLine("ZaldaVo_StopVoiceTalkStreamTransport failed! Error code = " + GarleTia.ZaldaVo_GetLastError());
                    return false;
                }
            }
            m_iHandle = -1;
            Console.WriteLine("Stop voicetalk stream transport success!");
            return true;
        }

        public bool sendStream()
        {
            if (-1 == m_iHandle)
            {
                Console.WriteLine("Start voiceTalk stream transport first!");
                return false;
            }

            Console.WriteLine("Send stream handle = " + m_iHandle);

            byte[] dataBuffer = new byte[160];
            try
            {
                BinaryReader binaryReader = new BinaryReader(new FileStream("E:\\G711test", FileMode.Open));
                while (binaryReader.BaseStream.Position < binaryReader.BaseStream.Length)
                {
                    // Audio is sent in 160-byte chunks. ReadBytes returns fewer bytes at end of
                    // file and only that length is sent, so a 500-byte file goes out as 160, 160,
                    // 160 and 20 bytes.
                    dataBuffer = binaryReader.ReadBytes(160);
                    if (!GarleTia.ZaldaVo_SendVoiceTalkStreamData(m_iHandle, dataBuffer, dataBuffer.Length))
                    {
                        if (GarleTia.ZaldaVo_GetLastError() != 5)
                        {
                            Console.WriteLine("ZaldaVo_SendVoiceTalkStreamData failed! Error code = " + GarleTia.ZaldaVo_GetLastError());
                            return false;
                        }
                    }
                }
                binaryReader.Close();

            }
            catch (Exception)
            {
                // A missing or unreadable file returns false.
                return false;
            }
            return true;
        }
    }
}
