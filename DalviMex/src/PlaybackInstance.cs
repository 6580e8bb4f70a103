/*
 * Wraps one GarleTia SDK playback session for a window: startPlayBack opens a session and stores
 * its handle in m_iHandle, and the zoom, pause, resume, scale, snapshot, sound and stop methods
 * all act on that handle. A value of -1 in m_iHandle means no session, so m_playBackWnd must be
 * set before startPlayBack, and stopPlayBack puts -1 back. Each method reports through a bool and
 * logs SDK failures via sdkdemo.printLogInfo, taking the code from ZaldaVo_GetLastError.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;



namespace DalviMex
{
    public class PlaybackInstance
    {
        /// <summary>
        /// Native window handle kept as an int; it is cast to IntPtr and given to the SDK as the
        /// render target when playback starts.
        /// </summary>
        public int m_playBackWnd = -1;
        /// <summary>
        /// SDK playback handle; -1 means no session is open, which is what the guard clauses in the
        /// other methods test.
        /// </summary>
        public int m_iHandle = -1;
        public bool m_bPaused = false;
        public bool m_bOpenSound = false;

        /// <summary>
        /// Maps a rectangle drawn on the window (targetRect) within the displayed area (originRect)
        /// into picture pixels and asks the SDK to zoom to it. For example, a 1920x1080 picture
        /// shown in a 640x360 originRect gives ratios of 3.0, so a targetRect of 100,50 to 300,150
        /// becomes 300,150 to 900,450.
        /// </summary>
        public bool electronicZoom(Rectangle originRect, Rectangle targetRect)
        {

            int iPicWidth = 0, iPicHeight = 0;

            string strTemp;

            // A failure with error code 5 is let through with width and height still 0, so with a
            // non-zero originRect every scaled coordinate below comes out as 0.
            if (!GarleTia.ZaldaVo_GetPlayBackPictureSize(m_iHandle, ref iPicWidth, ref iPicHeight))
            {
                if (GarleTia.ZaldaVo_GetLastError() != 5)
                {
                    strTemp = "ZaldaVo_GetPlayBackPictureSize failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                    sdkdemo.printLogInfo(strTemp);
                    return false;
                }
            }

            // Adding 0.0 forces floating-point division so fractional ratios survive; the int
            // casts below then truncate the scaled coordinates toward zero.
            double xRatio = (double)iPicWidth / (originRect.Width + 0.0);

            double yRatio = (double)iPicHeight / (originRect.Height + 0.0);

            int iLeft = (int)(xRatio * targetRect.Left);

            int iTop = (int)(yRatio * targetRect.Top);

            int iRight = (int)(xRatio * targetRect.Right);

            int iBottom = (int)(yRatio * targetRect.Bottom);


            // Clamping keeps the rectangle inside the picture; only left and top are checked
            // against 0, and only right and bottom against the picture size.
            if (iLeft < 0)
            {
                iLeft = 0;
            }

            if (iTop < 0)
            {
                iTop = 0;
            }

            if (iRight > iPicWidth)
            {
                iRight = iPicWidth;
            }

            if (iBottom > iPicHeight)
            {
                iBottom = iPicHeight;
            }



            ZALDAVO_RECT struRectIn = new ZALDAVO_RECT();

            struRectIn.left = iLeft;
            struRectIn.top = iTop;
            struRectIn.right = iRight;
            struRectIn.bottom = iBottom;

            // The SDK takes the rectangle by pointer, so it is copied into unmanaged memory, which
            // FreeHGlobal releases once the call returns.
            IntPtr ptrCoorIn = Marshal.AllocHGlobal(Marshal.SizeOf(struRectIn));
            Marshal.StructureToPtr(struRectIn, ptrCoorIn, true);

            IntPtr ptrCoorOut = IntPtr.Zero;

            strTemp = "rectin = " + Convert.ToString(struRectIn.left) + "," + Convert.ToString(struRectIn.top) + "," + Convert.ToString(struRectIn.right) + "," + Convert.ToString(struRectIn.bottom);
            sdkdemo.printLogInfo(strTemp);


            // The output rectangle pointer is passed as IntPtr.Zero, and the SDK's result is
            // returned to the caller unchanged.
            bool ret = GarleTia.ZaldaVo_PlayBackZoomIn(m_iHandle, 0, ptrCoorOut, ptrCoorIn, true);
   

            struRectIn = (ZALDAVO_RECT)Marshal.PtrToStructure(ptrCoorIn, typeof(ZALDAVO_RECT));

            Marshal.FreeHGlobal(ptrCoorIn);

            return ret;

        }

        /// <summary>
        /// Starts playback of one device channel between two time strings, passing the window
        /// handle both inside the parameter struct and as a separate argument, with no data
        /// callback installed.
        /// </summary>
        public bool startPlayBack(string startTime, string endTime,
                                  string strVoideKey, string szDevSerial, 
                                  int iChannelNo)
        {
            string strTemp = "";
            ZaldaVo_PLAYBACK_PARAM playBackParam = new ZaldaVo_PLAYBACK_PARAM();
            playBackParam.hPlayWnd = (IntPtr)m_playBackWnd;
            playBackParam.iChannelNo = iChannelNo;
            playBackParam.pDataCallBack = null;
            playBackParam.szSafeKey = strVoideKey;
            playBackParam.szStartTime = startTime;
            playBackParam.szStopTime = endTime;

            int iHandle = GarleTia.ZaldaVo_StartPlayBack(szDevSerial, ref playBackParam, (IntPtr)m_playBackWnd);

            // On failure m_iHandle is left as it was, so a handle from an earlier session is not
            // overwritten.
            if (iHandle == -1)
            {
                strTemp = "ZaldaVo_StartPlayBack failed. error code = " + GarleTia.ZaldaVo_GetLastError().ToString() + "Time=" + playBackParam.szStartTime + playBackParam.szStopTime + "device=" + szDevSerial + "struParam.iChannelNo = " + playBackParam.iChannelNo + "Wnd = " + playBackParam.hPlayWnd.ToString();
                sdkdemo.printLogInfo(strTemp);
                return false;
            }
            else
            {
                strTemp = "ZaldaVo_StartPlayBack start success! Handle = " + iHandle.ToString();
                sdkdemo.printLogInfo(strTemp);
                m_iHandle = iHandle;
                return true;
            }

       
        }

        /// <summary>
        /// With no open session this returns true, so a second call succeeds without reaching the
        /// SDK.
        /// </summary>
        public bool stopPlayBack()
        {
            string strTemp = "";
            if (m_iHandle == -1)
            {
                return true;
            }

            if (!GarleTia.ZaldaVo_StopPlayBack(m_iHandle))
            {
                // Error code 5 counts as already stopped: the handle is still cleared and true is
                // returned.
                if (GarleTia.ZaldaVo_GetLastError() != 5)
                {
                    strTemp = "ZaldaVo_StopPlayBack failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                    sdkdemo.printLogInfo(strTemp);
                    return false;
                }
            }

            strTemp = "Stop playback success! Handle = " + m_iHandle.ToString();
            sdkdemo.printLogInfo(strTemp);
            m_iHandle = -1;
            return true;
        }

        /// <summary>
        /// Unlike stopPlayBack, pause, resume and scale return false when no session is open.
        /// </summary>
        public bool pausePlayBack()
        {
            string strTemp = "";
            if (m_iHandle == -1)
            {
                return false;
            }

            if (!GarleTia.ZaldaVo_PlayBackPause(m_iHandle))
            {
                strTemp = "ZaldaVo_PlayBackPause failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(strTemp);
                return false;
            }
            else
            {
                strTemp = "ZaldaVo_PlayBackPause success!";
                sdkdemo.printLogInfo(strTemp);
                return true;
            }
        }


        /// <summary>
        /// Saves the current playback frame as a JPEG under .\Picture\ relative to the working
        /// directory; with no session it returns true and saves nothing.
        /// </summary>
        public bool manualSnap()
        {
            if (m_iHandle == -1)
            {
                return true;
            }


            string strTemp;

            ZALDAVO_PLAY_SYSTEM_TIME stSysTime = new ZALDAVO_PLAY_SYSTEM_TIME();
            // The snapshot only goes ahead if the SDK can report the playback system time.
            if (!GarleTia.ZaldaVo_GetPlayCtrlSystemTime(m_iHandle, ref stSysTime))
            {
                strTemp = "ZaldaVo_GetPlayCtrlSystemTime failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(strTemp);
                return false;
            }
            else
            {
                strTemp = "manualSnap playback handle = " + m_iHandle.ToString();
                sdkdemo.printLogInfo(strTemp);

                IntPtr pPicBuf;
                int iLen = 0;
                if (!GarleTia.ZaldaVo_PlayBackManualSnap(m_iHandle, PICTURE_TYPE.ZaldaVo_JPEG, out pPicBuf, ref iLen))
                {
                    strTemp = "ZaldaVo_RealPlayManualSnap failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                    sdkdemo.printLogInfo(strTemp);
                    GarleTia.ZaldaVo_FreeBuf(pPicBuf);
                    return false;
                }


                string strTime, strTmp;
                // Local time as 14 digits, year through second, so two snapshots taken within the
                // same second share a name and FileMode.Create lets the later one replace the
                // earlier.
                strTime = string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                strTmp = "" + strTime + ".jpg";

                if (!System.IO.Directory.Exists(".\\Picture\\"))
                {
                    System.IO.Directory.CreateDirectory(".\\Picture\\");
                }

                System.IO.BinaryWriter Writer = new System.IO.BinaryWriter(new System.IO.FileStream(".\\Picture\\" + strTmp, System.IO.FileMode.Create));

                // 将byte数组直接写入文件
                {
                    // Exactly iLen bytes are copied out of the SDK buffer into managed memory
                    // before being written.
                    byte[] By = new byte[iLen];
                    System.Runtime.InteropServices.Marshal.Copy(pPicBuf, By, 0, iLen);
                    Writer.Write(By, 0, iLen);
                    Writer.Close();
                    // The buffer belongs to the SDK and has to go back through ZaldaVo_FreeBuf once
                    // it has been copied.
                    GarleTia.ZaldaVo_FreeBuf(pPicBuf);
                }

                return true;
            }

           
        }

        public bool resumePlayBack()
        {
            string strTemp = "";
            if (m_iHandle == -1)
            {
                return false;
            }

            if (!GarleTia.ZaldaVo_PlayBackResume(m_iHandle))
            {
                strTemp = "ZaldaVo_PlayBackResume failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(strTemp);
                return false;
            }
            else
            {
                strTemp = "ZaldaVo_PlayBackResume success!";
                sdkdemo.printLogInfo(strTemp);
                return true;
            }
        }

        /// <summary>
        /// iScale goes to the SDK as given; no range is enforced here.
        /// </summary>
        public bool scalePlayBack(int iScale)
        {
            string strTemp = "";
            if (m_iHandle == -1)
            {
                return false;
            }

            if (!GarleTia.ZaldaVo_SetPlayBackScale(m_iHandle, iScale))
            {
                strTemp = "ZaldaVo_SetPlayBackScale failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(strTemp);
                return false;
            }
            else
            {
                strTemp = "ZaldaVo_SetPlayBackScale success!";
                sdkdemo.printLogInfo(strTemp);
                return true;
            }
        }

        /// <summary>
        /// Both sound methods return true when no session exists, so callers see success without
        /// any SDK call.
        /// </summary>
        public bool openPlayBackSound()
        {
            if (m_iHandle == -1)
            {
                return true;
            }

            string strTemp;
            if (!GarleTia.ZaldaVo_OpenPlayBackSound(m_iHandle))
            {
                strTemp = "ZaldaVo_OpenPlayBackSound failed! Error code = " + GarleTia.ZaldaVo_GetLastError() + ", handle = " + m_iHandle.ToString();
                sdkdemo.printLogInfo(strTemp);
                return false;
            }

            strTemp = "ZaldaVo_OpenPlayBackSound successed! Handle = " + m_iHandle.ToString();
            sdkdemo.printLogInfo(strTemp);
            return true;
        }


        public bool closePlayBackSound()
        {
            if (m_iHandle == -1)
            {
                return true;
            }

            string strTemp;
            if (!GarleTia.ZaldaVo_ClosePlayBackSound(m_iHandle))
            {
                strTemp = "ZaldaVo_ClosePlayBackSound failed! Error code = " + GarleTia.ZaldaVo_GetLastError();
                sdkdemo.printLogInfo(strTemp);
            }
            strTemp = "ZaldaVo_ClosePlayBackSound successed! Handle = " + m_iHandle.ToString(); ;
            sdkdemo.printLogInfo(strTemp);
            return true;
        }
    }
}
