using System;
using System.Runtime.InteropServices;

namespace WibuKey;

//--------------------------------------------Strutkturen für WkNetMgr-Api
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WKM_USER_ORIG
{
    public uint ulCtrl;
    public uint ofszUserName;
    public uint ofszAppName;
    public uint ofszComputer;
    public WKBIPADDR wkbiaComputer;
    public ushort idUser;
    public ushort cSharedConnection;
    public uint idConnection;
    public WKBTIMESTAMP wkbtsLogon;
    public WKBTIMESTAMP wkbtsAccess;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WKM_USERMAPLIST
{
    public uint ulCtrl; // control information - offsets are relative to beginning of this list
    public uint idUpdate; // for use in function wkexNetmgrUserlistUpdate
    public ushort cEntry; // number of entries in this list
    public ushort cSubsequent; // number of subsequent lists (in this case always 0)
    public WKM_USERMAP awkmusm; // array of user sessions
}

//--------------------------------------------Strutkturen für Albky-Api

[StructLayout(LayoutKind.Sequential, Pack = 4, Size = 8)]
public struct WKXEXTMEMACCESS
{
    public ushort mfsCtrl;
    public ushort miPage;

    [MarshalAs(UnmanagedType.LPStr)] public string mabSignature;
}

public struct WKXRMT_CONTEXT
{
    public int mcbStructSize;

    [MarshalAs(UnmanagedType.LPStr)] public string mpszSubSystem;

    [MarshalAs(UnmanagedType.LPStr)] public string mpszPortSpec;

    public IntPtr mpwkbsrFirst;
    public uint mcBox;
    public uint mflCtrl;
    public int mfuEntries;

    [MarshalAs(UnmanagedType.LPStr)] public string mpvDest;

    public uint mcbDest;
    public uint mcExtMemAccess;
    public IntPtr mpxmacc;
}

public struct WKXRMT_UPDATE
{
    public int mcbStructSize;

    [MarshalAs(UnmanagedType.LPStr)] public string mpszSubSystem;

    [MarshalAs(UnmanagedType.LPStr)] public string mpszPortSpec;

    public IntPtr mpwkbsrFirst;
    public uint mcBox;
    public uint mflCtrl;

    [MarshalAs(UnmanagedType.LPStr)] public string mpvSrc;

    public uint mcbSrc;
}
