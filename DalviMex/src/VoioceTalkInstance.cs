using System;

namespace DalviMex
{
    /// <summary>
    /// Voice talk with one device channel, started from the live view.
    /// </summary>
    public class VoioceTalkInstance
    {
        private int m_iHandle = -1;

        public bool startVoiceTalk(string szDevSerial, int iChannelNo)
        {
            ZaldaVo_VOICETALK_PARAM voiceTalkParam = new ZaldaVo_VOICETALK_PARAM();
            voiceTalkParam.iChannelNo = iChannelNo;
            m_iHandle = GarleTia.ZaldaVo_StartVoiceTalk(szDevSerial, ref voiceTalkParam, IntPtr.Zero);
            if (-1 == m_iHandle)
            {
                sdkdemo.printLogInfo("ZaldaVo_StartVoiceTalk failed! Error code = " + GarleTia.ZaldaVo_GetLastError() + " device = " + szDevSerial);
                return false;
            }
            sdkdemo.printLogInfo("ZaldaVo_StartVoiceTalk start success! Handle = " + m_iHandle);
            return true;
        }

        public bool stopVoiceTalk()
        {
            if (!GarleTia.ZaldaVo_StopVoiceTalk(m_iHandle) && GarleTia.ZaldaVo_GetLastError() != 5)
            {
                sdkdemo.printLogInfo("ZaldaVo_StopVoiceTalk failed! Error code = " + GarleTia.ZaldaVo_GetLastError());
                return false;
            }
            sdkdemo.printLogInfo("Stop voice talk success! Handle = " + m_iHandle);
            m_iHandle = -1;
            return true;
        }
    }
}
