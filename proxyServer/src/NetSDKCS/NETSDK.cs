/*
 * Managed mirrors of native SDK data: an exception carrying an error code and text, a device
 * timestamp packed into one 32-bit word with bit-field accessors, and permission and user-group
 * records whose strings and arrays are marshaled inline at fixed sizes.
 */
using System;
using System.Runtime.InteropServices;

namespace NetSDKCS
{ 
    public class NETClientExcetion : Exception
    {
        public int ErrorCode { get; private set; } // Error Code
        /// <summary>
        /// This property hides Exception.Message, so the value set here is read only through a
        /// reference typed as NETClientExcetion; the base constructor receives no message.
        /// </summary>
        public string Message { get; private set; } // Error Message

        public NETClientExcetion( int errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }
    }
    
    /// <summary>
    /// 设备时间
    /// </summary>
    [StructLayout(LayoutKind.Explicit,Size = 4)]
    public struct NETDEVTIME
    {
        /// <summary>
        /// All six date-time fields share this one word: seconds in bits 0–5, minutes 6–11, hour
        /// 12–16, day 17–21, month 22–25 and years since 2000 in 26–31.
        /// </summary>
        [FieldOffset(0)] private uint _value;

        public uint Second
        {
            get { return _value & 0x3F; }
            // Each setter masks the new value to its field width and clears only that field, so
            // out-of-range input is truncated instead of spilling into neighbouring fields; Second
            // = 70 stores 70 & 63 = 6.
            set { _value = (value & 0x3F) | (_value & ~(uint)0x3F); }
        }

        public uint Minute
        {
            get { return  (_value >> 6 & 0x3F); }
            set { _value = ((value & 0x3F) << 6) | (_value &~((uint)0x3F << 6)); }
        }

        public uint Hour
        {
            get { return  (_value >> 12 & 0x1F); }
            set { _value = ((value & 0x1F) << 12) | (_value &~((uint)0x1F <<12)); }
        }

        public uint Day
        {
            get { return  (_value >> 17 & 0x1F); }
            set { _value = ((value & 0x1F) << 17) | (_value &~((uint)0x1F << 17)); }
        }

        public uint Month
        {
            get { return  (_value >> 22 & 0xF); }
            set { _value = ((value & 0xF)<<22) | (_value &~((uint)0xF <<22)); }
        }

        public uint Year
        {
            get { return  ((_value >> 26 & 0x3f) + 2000); }
            // The stored year is a six-bit offset from 2000, so 2000–2063 round-trip; 1999 becomes
            // uint 4294967295, masks to 63 and reads back as 2063.
            set { _value = (((value -2000) & 0x3f)<<26) | (_value &~((uint)0x3F <<26)); }
        }

        public override string ToString()
        {
            return string.Format("{0}-{1}-{2} {3}:{4}:{5}",Year.ToString("D4"),
                Month.ToString("D2"),Day.ToString("D2"),
                Hour.ToString("D2"),Minute.ToString("D2"),
                Second.ToString("D2"));
        }
    }


    /// <summary>
    /// 扩展的权限信息
    /// </summary>
    public struct NET_OPR_RIGHT_NEW
    {
        public uint dwSize;
        public uint dwID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string memo;  // Tips

        public override string ToString()
        {
  	        return name;
        }
    }

    /// <summary>
    /// 用户组信息V2
    /// </summary>
    public struct NET_USER_GROUP_INFO_EX2
    {
        public uint dwSize;
        public uint dwID;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst = 128)]
        public string name;
        public uint dwRightNum; // count of rights
        [MarshalAs(UnmanagedType.ByValArray,SizeConst = 1024)]
        public uint[] rights;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst = 32)]
        public string memo;

        public override string ToString()
        {
            return name;
        }
    }
}
