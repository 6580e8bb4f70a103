/*
 * Declares the signature native code uses to call back with alarm data, using the stdcall
 * convention and ANSI strings.
 */
using System;
using System.Runtime.InteropServices;

namespace DalviMex
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public delegate void AlarmDataCallBack(int nType, IntPtr pData, int iLen, IntPtr pUser);
}
