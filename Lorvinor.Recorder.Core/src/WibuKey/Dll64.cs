/*
 * Mirrors Dll32 for a 64-bit process, binding WkWin64.dll, WkExt64.dll and wibuke64.cpl and
 * implementing DllImports with the same forwarding bodies. Handle wrappers are unpacked to their
 * int on the way in, while Access2 and Open2 wrap the native int they get back. All other
 * arguments and results pass straight through. Every nint argument is an unmanaged address that
 * the caller allocates and keeps alive for the call. There are no fields or caching, and each call
 * goes directly to native code.
 */
using System;
using System.Runtime.InteropServices;

namespace WibuKey
{
    /// <summary>
    /// Class containing the platform dependent import functions of WkWin64.dll / WkExt64.dll
    /// </summary>
    class Dll64 : DllImports
    {
        #region Dll64Support

        /// <summary>
        /// Library name
        /// </summary>
        public const string ApiLib64 = "WkWin64.dll";

        /// <summary>
        /// Library name
        /// </summary>
        public const string ApiExtLib64 = "WkExt64.dll";
        /// <summary>
        /// wibuke64.cpl is a separate file from the API libraries and is loaded only when
        /// ShowControlPanel first runs.
        /// </summary>
        public const string Cpl64 = "wibuke64.cpl";
        #endregion Dll64Support

        #region Native Methods 
        #region Cpl
        /// <summary>
        /// Declared the same way as in Dll32; default marshalling turns a nonzero native BOOL into
        /// true.
        /// </summary>
        [DllImport(Cpl64)]
        static internal extern bool WktShowControlPanel(uint flFlags, int iStart);
        #endregion Cpl
        #region Api

        #region CodeMeterEntry management API
        /// <summary>
        /// In a 64-bit process nint is 8 bytes while handles stay 32-bit ints, so these signatures
        /// line up only with exports that take int-sized handles. A 32-bit build of the library
        /// cannot load here, and binding to one raises BadImageFormatException on the first call.
        /// </summary>
        [DllImport(ApiLib64)]
        static internal extern int WkbOpen2(int hwkbsys, uint flCtrl, nint pszPort, int lFirmCode, int lUserCode, nint pvCtrl);
        [DllImport(ApiLib64)]
        static internal extern int WkbClose2(int hwkbe);
        /// <summary>
        /// cbSrc remains a 32-bit byte count in this build, while pvDest, pvCtrl and pcbDest are
        /// 8-byte addresses.
        /// </summary>
        [DllImport(ApiLib64)]
        static internal extern int WkbCrypt2(int hwkbe, uint flCtrl, nint pvDest, nint pvCtrl, uint cbSrc, nint pcbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkbQueryEntry2(int hwkbe, uint flCtrl, nint pvDest, uint cbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkbGetVersion3(int hwkbsys);
        [DllImport(ApiLib64)]
        static internal extern int WkbGetLastError();
        [DllImport(ApiLib64)]
        static internal extern int WkbSetLastError(int idError);
        [DllImport(ApiLib64)]
        static internal extern int WkbListPort2(int hwkbsys, uint flCtrl, nint pszPort, nint wkbbxl, uint cbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkbEnumPorts2(int hwkbsys, uint flCtrl, nint abDest, uint cchDest);
        #endregion
        #region CodeMeterSystem management API
        /// <summary>
        /// Besides the error functions and WkbEnumServers2, this is the only Wkb call without a
        /// handle parameter; its result becomes the HWKBSYSTEM returned by Access2.
        /// </summary>
        [DllImport(ApiLib64)]
        static internal extern int WkbAccess2(
          uint flCtrl,
          nint pvCtrl
          );
        [DllImport(ApiLib64)]
        static internal extern int WkbRelease2(int hwkbsys);
        [DllImport(ApiLib64)]
        static internal extern int WkbQuerySystem2(int hwkbsys, uint flCtrl, nint pvDest, uint cbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkbQueryPort2(int hwkbsys, uint flCtrl, nint pszPort, nint pvDest, uint cbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkbListBox2(int hwkbsys, uint flCtrl, nint pszPort, nint pwkbsr, nint pvDest, uint cbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkbQueryInfo2(int hwkbsys, uint flCtrl, nint pvDest, uint cbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkbEnumServers2(uint flCtrl, nint pszDest, uint cchDest);
        #endregion
        #region ProgramCodeMeter API
        [DllImport(ApiLib64)]
        static internal extern int WkbProgram2(int hwkbsys, uint flCtrl, nint pszPort, nint pwkbsr, nint pvPgmData);
        #endregion
        #region Query Network management API
        [DllImport(ApiLib64)]
        static internal extern int WkmQueryNetUser(int hwkbsys, uint flCtrl, uint idCluster, uint idUser, nint pvDest, uint cbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkmQueryNetCluster(int hwkbsys, uint flCtrl, uint idCluster, nint pvDest, uint cbDest);
        [DllImport(ApiLib64)]
        static internal extern int WkmQueryNetServer(int hwkbsys, uint flCtrl, nint pvDest, uint cbDest);
        #endregion
        #endregion Api

        #region API Ext
        /// <summary>
        /// Extension calls bind to WkExt64.dll, which is resolved on first use independently of
        /// WkWin64.dll.
        /// </summary>
        [DllImport(ApiExtLib64)]
        static internal extern int WkxGetRemoteContext2(nint pwkxRtc, nint pwkxStatus);

        [DllImport(ApiExtLib64)]
        static internal extern int WkxSetRemoteUpdate2(nint pwkxRtu, nint pwkxStatus);

        [DllImport(ApiExtLib64)]
        static internal extern int WkxGetLastError();

        #endregion API Ext
        #endregion Native Methods

        #region Overriden Interface

        /// <summary>
        /// A failing native call still yields an HWKBSYSTEM, since the int is wrapped as is;
        /// callers decide validity, for example through GetLastError.
        /// </summary>
        internal override HWKBSYSTEM Access2(uint flCtrl, nint pvCtrl)
        {
            return new HWKBSYSTEM(WkbAccess2(flCtrl, pvCtrl));
        }

        /// <summary>
        /// Reads hwkbe.handle and passes it on; the wrapper keeps that value after the close.
        /// </summary>
        internal override int Close2(HWKBENTRY hwkbe)
        {
            return WkbClose2(hwkbe.handle);
        }

        internal override int Crypt2(HWKBENTRY hwkbe, uint flCtrl, nint pvDest, nint pvCtrl, uint cbSrc, nint pcbDest)
        {
            return WkbCrypt2(hwkbe.handle, flCtrl, pvDest, pvCtrl, cbSrc, pcbDest);
        }

        internal override int EnumPorts2(HWKBSYSTEM hwkbsys, uint flCtrl, nint abDest, uint cchDest)
        {
            return WkbEnumPorts2(hwkbsys.handle, flCtrl, abDest, cchDest);
        }

        internal override int EnumServers2(uint flCtrl, nint pszDest, uint cchDest)
        {
            return WkbEnumServers2(flCtrl, pszDest, cchDest);
        }

        /// <summary>
        /// There are two error sources: this one covers the Wkb and Wkm calls in WkWin64.dll, and
        /// GetLastErrorExtended covers the Wkx calls in WkExt64.dll.
        /// </summary>
        internal override int GetLastError()
        {
            return WkbGetLastError();
        }

        internal override int GetVersion3(HWKBSYSTEM hwkbsys)
        {
            return WkbGetVersion3(hwkbsys.handle);
        }

        internal override int ListBox2(HWKBSYSTEM hwkbsys, uint flCtrl, nint pszPort, nint pwkbsr, nint pvDest, uint cbDest)
        {
            return WkbListBox2(hwkbsys.handle, flCtrl, pszPort, pwkbsr, pvDest, cbDest);
        }

        internal override int ListPort2(HWKBSYSTEM hwkbsys, uint flCtrl, nint pszPort, nint wkbbxl, uint cbDest)
        {
            return WkbListPort2(hwkbsys.handle, flCtrl, pszPort, wkbbxl, cbDest);
        }

        /// <summary>
        /// Chains from Access2: it unpacks the system handle and wraps the new entry handle without
        /// checking it.
        /// </summary>
        internal override HWKBENTRY Open2(HWKBSYSTEM hwkbsys, uint flCtrl, nint pszPort, int lFirmCode, int lUserCode, nint pvCtrl)
        {
            return new HWKBENTRY(WkbOpen2(hwkbsys.handle, flCtrl, pszPort, lFirmCode, lUserCode, pvCtrl));
        }

        internal override int Program2(HWKBSYSTEM hwkbsys, uint flCtrl, nint pszPort, nint pwkbsr, nint pvPgmData)
        {
            return WkbProgram2(hwkbsys.handle, flCtrl, pszPort, pwkbsr, pvPgmData);
        }

        internal override int QueryEntry2(HWKBENTRY hwkbe, uint flCtrl, nint pvDest, uint cbDest)
        {
            return WkbQueryEntry2(hwkbe.handle, flCtrl, pvDest, cbDest);
        }

        internal override int QueryInfo2(HWKBSYSTEM hwkbsys, uint flCtrl, nint pvDest, uint cbDest)
        {
            return WkbQueryInfo2(hwkbsys.handle, flCtrl, pvDest, cbDest);
        }

        internal override int QueryPort2(HWKBSYSTEM hwkbsys, uint flCtrl, nint pszPort, nint pvDest, uint cbDest)
        {
            return WkbQueryPort2(hwkbsys.handle, flCtrl, pszPort, pvDest, cbDest);
        }

        internal override int QuerySystem2(HWKBSYSTEM hwkbsys, uint flCtrl, nint pvDest, uint cbDest)
        {
            return WkbQuerySystem2(hwkbsys.handle, flCtrl, pvDest, cbDest);
        }

        internal override int Release2(HWKBSYSTEM hwkbsys)
        {
            return WkbRelease2(hwkbsys.handle);
        }

        /// <summary>
        /// Forwards idError to the setter in WkWin64.dll; no setter is bound here for the extension
        /// library.
        /// </summary>
        internal override int SetLastError(int idError)
        {
            return WkbSetLastError(idError);
        }

        internal override int QueryNetCluster(HWKBSYSTEM hwkbsys, uint flCtrl, uint idCluster, nint pvDest, uint cbDest)
        {
            return WkmQueryNetCluster(hwkbsys.handle, flCtrl, idCluster, pvDest, cbDest);
        }

        internal override int QueryNetServer(HWKBSYSTEM hwkbsys, uint flCtrl, nint pvDest, uint cbDest)
        {
            return WkmQueryNetServer(hwkbsys.handle, flCtrl, pvDest, cbDest);
        }

        internal override int QueryNetUser(HWKBSYSTEM hwkbsys, uint flCtrl, uint idCluster, uint idUser, nint pvDest, uint cbDest)
        {
            return WkmQueryNetUser(hwkbsys.handle, flCtrl, idCluster, idUser, pvDest, cbDest);
        }

        internal override int GetRemoteContext2(nint pwkxRtc, nint pwkxStatus)
        {
            return WkxGetRemoteContext2(pwkxRtc, pwkxStatus);
        }

        internal override int SetRemoteUpdate2(nint pwkxRtu, nint pwkxStatus)
        {
            return WkxSetRemoteUpdate2(pwkxRtu, pwkxStatus);
        }

        internal override int GetLastErrorExtended()
        {
            return WkxGetLastError();
        }

        /// <summary>
        /// The first call triggers the load of wibuke64.cpl.
        /// </summary>
        internal override bool ShowControlPanel(uint flFlags, int iStart)
        {
            return WktShowControlPanel(flFlags, iStart);
        }
        #endregion Overriden
    }
}
