/*
 * Declares the signature native code calls with download stream data.
 */
using System;

namespace DalviMex
{
    public delegate void DownloadCallBack(int iDownloadHandle, int iType, int iSubType, IntPtr pData, int iLen, IntPtr pUser);//数据回调函数
}
