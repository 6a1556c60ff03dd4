/*
 * Declares structs and error codes laid out for interop with native code. Field order, types and
 * packing mirror native memory, so reordering, retyping or removing any field, even a private
 * reserved one, shifts every field after it. Most structs use Pack = 1, so no padding is inserted,
 * and several fix a total Size.
 */
using System;
using System.Runtime.InteropServices;

namespace WibuKey;

#nullable disable

/// <summary>
/// The two bool fields marshal by default as four-byte Win32 BOOL values, not single bytes, which
/// affects the offsets of the fields after them.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WIBUKEYDATA
{
    public int lFirmCode;
    public int lUserCode;
    public uint ulSelection;
    public int wkbsel;
    public HWKBENTRY hwkbe;
    public WKBBOXLIST wkbbxl;
    public WKBPORTNAME wkbpn;
    public int hwkbsys;
    public int nVersion;
    public string szVersion;
    public bool fSysDrv;
    public int ulActionCodeCrypt;
    public bool fSubsys;
    public uint flSystem;
}

/// <summary>
/// pszAppName marshals as a pointer to an ANSI string, so the struct holds an address rather than
/// the characters. The private fields can't be set from outside but still hold the native offsets
/// of the fields after them.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WKBAPPINFO
{
    public uint flCtrl;
    [MarshalAs(UnmanagedType.LPStr)]
    public string pszAppName;
    public byte bVersionLow;
    public byte bVersionHigh;
    public ushort fsAccessMask;
    public IntPtr hwndMainWindow;
    private uint flMenuItemCtrl;
    public ushort idLanguage;
    private ushort usReserved1;
    private uint ulReserved2;
    private uint ulReserved3;
}

/// <summary>
/// Five uints (20 bytes) plus two pointers make 28 bytes in a 32-bit process, matching Size. In a
/// 64-bit process the pointers alone take 16 bytes, so the fields exceed Size and it no longer
/// limits the struct.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 28)]
public struct WKBAREA
{
    public uint flCtrl;
    public uint flSelCtrl;
    public uint ulSelectCode;
    public uint ulCrc;
    private uint ulReserved;
    public IntPtr pbGapMap;
    public IntPtr pvCtrl;
}

/// <summary>
/// Five uints fill exactly the declared 20 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 20)]
public struct WKBBOXENTRY
{
    public uint flCtrl;
    public uint ulFirmCode;
    public uint ulUserCode;
    public uint ulDataLow;
    public uint ulDataHigh;
}

/// <summary>
/// NO_ERROR is 0. The codes have gaps at 0x1E–0x1F, 0x2A–0x3F, 0x44–0x5F and 0x6A–0x7F, and a code
/// in a gap casts to an unnamed value that prints as its number.
/// </summary>
public enum WKBERRORTYPE
{
    NO_ERROR = 0,
    ERROR_INVALID_HANDLE = 1,
    ERROR_NO_MORE_HANDLES = 2,
    ERROR_INVALID_PORT = 3,
    ERROR_INVALID_PARAMETER = 4,
    ERROR_BUFFER_OVERFLOW = 5,
    ERROR_LOCK_VIOLATION = 6,
    ERROR_NOT_READY = 7,
    ERROR_NOT_CONNECTED = 8,
    ERROR_INVALID_FUNCTION = 9,
    ERROR_NOT_CRYPTIC = 0xA,
    ERROR_OPTION_NOT_SUPPORTED = 0xB,
    ERROR_MEMORY_TOO_SMALL = 0xC,
    ERROR_INVALID_VERSION = 0xD,
    ERROR_INVALID_LEVEL = 0xE,
    ERROR_CRC_VERIFY = 0xF,
    ERROR_NOT_SELECTED = 0x10,
    ERROR_ENTRY_NOT_FOUND = 0x11,
    ERROR_SERIAL_NOT_FOUND = 0x12,
    ERROR_ENTRY_NOT_CHANGED = 0x13,
    ERROR_INVALID_ENTRY = 0x14,
    ERROR_BAD_SIGNATURE = 0x15,
    ERROR_POWER_TOO_SMALL = 0x16,
    ERROR_ALREADY_SELECTED = 0x17,
    ERROR_BOXLIMIT_IS_ZERO = 0x18,
    ERROR_PROGRAM_VERIFY = 0x19,
    ERROR_ALGCFG_MEMORY = 0x1A,
    ERROR_ALGORITHM_NOT_SUPPORTED = 0x1B,
    ERROR_BAD_EXTMEM = 0x1C,
    ERROR_INVALID_EXTMEM_PAGE = 0x1D,
    ERROR_PORT_IS_BUSY = 0x20,
    ERROR_INVALID_SELECTION = 0x21,
    ERROR_ENTRY_ALREADY_USED = 0x22,
    ERROR_OUT_OF_DATE = 0x23,
    ERROR_BAD_ADDRESS = 0x24,
    ERROR_INVALID_COMMAND = 0x25,
    ERROR_INVALID_SUBSYSTEM = 0x26,
    ERROR_DATA_TOO_COMPLEX = 0x27,
    ERROR_EXCLUSIVE_MODE_CONFLICT = 0x28,
    ERROR_NO_USER_SET = 0x29,
    ERROR_IN_ACTION = 0x40,
    ERROR_UNDEFINED_ACTION = 0x41,
    ERROR_TOO_MANY_ACTIONS = 0x42,
    ERROR_SUBSYSTEM_IN_ACTION = 0x43,
    ERROR_NO_NET_SYSTEM = 0x60,
    ERROR_NET_SEND_FAULT = 0x61,
    ERROR_NET_RECEIVE_FAULT = 0x62,
    ERROR_NET_NOT_READY = 0x63,
    ERROR_NET_IS_BUSY = 0x64,
    ERROR_BAD_NET_SYSTEM = 0x65,
    ERROR_NET_LIMIT_IS_ZERO = 0x66,
    ERROR_NET_USER_CANCELLED = 0x67,
    ERROR_NET_DATA_TOO_COMPLEX = 0x68,
    ERROR_SERVER_NOT_FOUND = 0x69,
    ERROR_NO_KRNL_DRIVER = 0x80,
    ERROR_KRNL_COMMUNICATION = 0x81,
}

/// <summary>
/// Pack = 8 changes nothing here, since the four uints lie back to back in 16 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 8)]
public struct WKBOPENFIND
{
    public uint flCtrl;
    public uint ulFirmCode;
    public uint ulUserCode;
    public uint ulEntrySkip;
}

/// <summary>
/// A C# struct without a StructLayout attribute still gets sequential layout, so this is one
/// four-byte field.
/// </summary>
public struct WKBPORT
{
    public uint ulAddress;
}

/// <summary>
/// Two four-byte fields and a string pointer come first, and Size = 263 pads the struct to that
/// length.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 263)]
public struct WKBPORTNAME
{
    public uint flCtrl;
    public int lPort;
    [MarshalAs(UnmanagedType.LPStr)]
    public string pszPort;
}

/// <summary>
/// Uses the same padding pattern with Size = 275. cMaxUser is signed, while the other counts are
/// unsigned.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 275)]
public struct WKBSYSTEM
{
    public uint flCtrl;
    [MarshalAs(UnmanagedType.LPStr)]
    public string pszServerName;
    public ushort idNetUser;
    public short cMaxUser;
    public ushort cFreeUser;
    public ushort cbMaxData;
    public ushort cRefreshError;
    private ushort usReserved1;
}

/// <summary>
/// Managed cluster record with Name as a string. Unlike WKM_CLUSTER_ORIG, it has no StructLayout,
/// no packing and no inline data block.
/// </summary>
public struct WKM_CLUSTER
{
    public uint CtrlFlags;
    public string Name;
    public uint FirmCode;
    public uint UserCode;
    public ushort ClusterID;
    public ushort cMaxUser;
    public ushort cFreeUser;
}

/// <summary>
/// A twelve-byte header of two uints and two ushorts, followed by one WKM_CLUSTER_ORIG stored
/// inline rather than through a pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WKM_CLUSTERLIST
{
    public uint ulCtrl;
    public uint idUpdate;
    public ushort cEntry;
    public ushort cSubsequent;
    internal WKM_CLUSTER_ORIG awkmclu;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WKM_CLUSTERMAP
{
    public uint ulCtrl;
    public uint idUpdate;
    public byte[] abMap;
}

/// <summary>
/// With Pack = 1 this takes 16 bytes of uints, 8 bytes of ushorts and the 200-byte ClusterData
/// array stored inline, 224 bytes in all.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WKM_CLUSTER_ORIG
{
    public uint ulCtrl;
    public uint ofszName;
    public uint ulFirmCode;
    public uint ulUserCode;
    public ushort idCluster;
    public ushort cMaxUser;
    public ushort cFreeUser;
    public ushort cFreeUserWkNet;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 200)]
    public byte[] ClusterData;
}

public struct WKM_SERVER
{
    public uint CtrlFlags;
    public string Name;
    public string Description;
    public WKBIPADDR IPAddr;
    public uint iUpdate;
    public uint cAvailCluster;
    public uint cUsedCluster;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct WKM_USER
{
    public uint CtrlFlags;
    public string UserName;
    public string AppName;
    public string ComputerName;
    public WKBIPADDR ComputerIP;
    public ushort UserID;
    public ushort cSharedConnection;
    public uint ConnectionID;
    public DateTime LogonTime;
    public DateTime AccessTime;
}

/// <summary>
/// A header of two uints, a ushort and a signed short, followed by one WKM_USER embedded by value.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WKM_USERLIST
{
    public uint CtrlFlags;
    public uint UpdateCount;
    public ushort cEntry;
    public short cUser;
    public WKM_USER User;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WKM_USERMAP
{
    public ushort cbMap;
    public ushort idCluster;
    public byte[] abMap;
}
