/*
 * Wraps the native WibuKey calls reached through a DllImports object. Each method copies its
 * arguments into unmanaged HGlobal memory, calls the native function, copies results back and
 * frees the memory in a finally block. The constructor picks the 32- or 64-bit caller once, and
 * every later method goes through that shared DllCaller field. The handle types tie the calls
 * together: WkbAccess yields the system handle taken by the open, port, box and query calls,
 * WkbOpen yields the entry handle used by WkbCrypt, WkbQueryEntry and WkbClose, and WkbRelease
 * takes the system handle back. A zero return or zero handle from the native side becomes a
 * WibuKeyException built from the entry, the system handle and this instance, and every native
 * call that takes flags receives them with the 256 bit set.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

#nullable disable
namespace WibuKey
{
    public class API
    {
        /// <summary>
        /// Set once by the constructor and shared by every method; it stays null when neither
        /// DllImports.Is32Bit nor DllImports.Is64Bit holds, so any later call then fails on the
        /// null reference.
        /// </summary>
        internal DllImports DllCaller;

        public API()
        {
            // Is32Bit is tested first, so Dll32 is chosen if both flags were ever true.
            if (DllImports.Is32Bit)
            {
                this.DllCaller = (DllImports) new Dll32();
            }
            else
            {
                if (!DllImports.Is64Bit)
                    return;
                this.DllCaller = (DllImports) new Dll64();
            }
        }

        public int WkbGetVersion(HWKBSYSTEM hwkbsys)
        {
            try
            {
                // The native result is narrowed to int; zero counts as failure and is reported
                // against the given system handle with a zero entry.
                int version3 = (int) this.DllCaller.GetVersion3(hwkbsys);
                if (version3 == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
                return version3;
            }
            catch (Exception ex)
            {
                // A bare throw rethrows the same exception with its original stack trace, so catch
                // blocks of this shape pass every failure through unchanged.
                throw;
            }
        }

        public void WkbQueryInfo(HWKBSYSTEM hwkbsys, uint flCtrl, ref string sDest)
        {
            IntPtr zero = IntPtr.Zero;
            try
            {
                // The native side gets 256 bytes to write an ANSI string into; PtrToStringAnsi
                // reads up to the first zero byte, and because sDest is ref it keeps that text
                // even when the status check below throws.
                uint cbDest = 256;
                zero = Marshal.AllocHGlobal((int) cbDest);
                int num = (int) this.DllCaller.QueryInfo2(hwkbsys, flCtrl | 256U, zero, cbDest);
                sDest = Marshal.PtrToStringAnsi(zero);
                if (num == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch
            {
                // Any exception here, including the one thrown just above or an allocation
                // failure, is replaced by a new WibuKeyException for the system handle, so callers
                // never see the original exception type from this method.
                throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            finally
            {
                // FreeHGlobal does nothing for IntPtr.Zero, so no check is needed for an
                // allocation that never happened.
                Marshal.FreeHGlobal(zero);
            }
        }

        public HWKBENTRY WkbOpen(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          int lFirmCode,
          int lUserCode,
          IntPtr pvCtrl)
        {
            // Core overload that the other three WkbOpen overloads end in; pvCtrl is passed
            // through untouched and may be IntPtr.Zero.
            IntPtr ptr = IntPtr.Zero;
            HWKBENTRY hwkbentry = (HWKBENTRY) null;
            try
            {
                // The port name is turned into an unmanaged string that lives only until the
                // finally block below.
                ptr = Serializer.CreateStringPtr(sPort);
                hwkbentry = this.DllCaller.Open2(hwkbsys, flCtrl | 256U, ptr, lFirmCode, lUserCode, pvCtrl);
                // A zero handle field marks failure, and the returned entry itself is handed to
                // the exception.
                if (hwkbentry.handle == 0)
                    throw new WibuKeyException(hwkbentry, hwkbsys, this);
                return hwkbentry;
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public HWKBENTRY WkbOpen(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          int lFirmCode,
          int lUserCode,
          WKBOPENENTRY pvCtrl)
        {
            IntPtr hglobal = IntPtr.Zero;
            try
            {
                // The WKBOPENENTRY is copied into a block of exactly its marshalled size, and that
                // block is freed when the inner WkbOpen returns, so it exists only for the
                // duration of the native open.
                hglobal = Marshal.AllocHGlobal(Marshal.SizeOf<WKBOPENENTRY>(pvCtrl));
                Marshal.StructureToPtr<WKBOPENENTRY>(pvCtrl, hglobal, false);
                // The 256 bit is ORed here and again in the IntPtr overload, which leaves the
                // flags unchanged.
                return this.WkbOpen(hwkbsys, flCtrl | 256U, sPort, lFirmCode, lUserCode, hglobal);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal);
            }
        }

        public HWKBENTRY WkbOpen(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          int lFirmCode,
          int lUserCode,
          WKBOPENFIND pvCtrl)
        {
            IntPtr hglobal = IntPtr.Zero;
            try
            {
                // Same flow as the WKBOPENENTRY overload, with a WKBOPENFIND control block.
                hglobal = Marshal.AllocHGlobal(Marshal.SizeOf<WKBOPENFIND>(pvCtrl));
                Marshal.StructureToPtr<WKBOPENFIND>(pvCtrl, hglobal, false);
                return this.WkbOpen(hwkbsys, flCtrl | 256U, sPort, lFirmCode, lUserCode, hglobal);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal);
            }
        }

        public HWKBENTRY WkbOpen(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          int lFirmCode,
          int lUserCode)
        {
            // No control block at all: the native open receives a zero pointer.
            return this.WkbOpen(hwkbsys, flCtrl, sPort, lFirmCode, lUserCode, IntPtr.Zero);
        }

        public void WkbClose(HWKBENTRY hwkbe)
        {
            try
            {
                // A zero result from Close2 throws with this entry and a zero system handle.
                if (this.DllCaller.Close2(hwkbe) == 0)
                    throw new WibuKeyException(hwkbe, (HWKBSYSTEM) 0, this);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public WKBERRORTYPE WkbGetError()
        {
            try
            {
                // The raw last-error value is cast straight to WKBERRORTYPE; a C# enum cast also
                // accepts values that have no named member.
                return (WKBERRORTYPE) this.DllCaller.GetLastError();
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Shared by both public WkbCrypt overloads, which read the result back from pDest after
        /// this returns; pcbDest is handed through as given, and both overloads pass IntPtr.Zero.
        /// </summary>
        internal void WkbCrypt(
          HWKBENTRY hwkbe,
          uint flCtrl,
          IntPtr pDest,
          IntPtr pvCtrl,
          uint cbSrc,
          IntPtr pcbDest)
        {
            try
            {
                if ((int) this.DllCaller.Crypt2(hwkbe, flCtrl | 256U, pDest, pvCtrl, cbSrc, pcbDest) == 0)
                    throw new WibuKeyException(hwkbe, (HWKBSYSTEM) 0, this);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public void WkbCrypt(HWKBENTRY hwkbe, uint flCtrl, byte[] pvDest, WKBAREA pvCtrl)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            try
            {
                // Serializer.ZeroTerminate yields the buffer the native call works on; after the
                // call the first pvDest.Length bytes are copied back over the caller's array, so
                // the result replaces the input in place, e.g. a 16-byte array goes in with cbSrc
                // 16 and 16 bytes come back.
                hglobal1 = Serializer.ZeroTerminate(pvDest);
                hglobal2 = Marshal.AllocHGlobal(Marshal.SizeOf<WKBAREA>(pvCtrl));
                Marshal.StructureToPtr<WKBAREA>(pvCtrl, hglobal2, false);
                this.WkbCrypt(hwkbe, flCtrl | 256U, hglobal1, hglobal2, (uint) pvDest.Length, IntPtr.Zero);
                Marshal.Copy(hglobal1, pvDest, 0, pvDest.Length);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }

        public void WkbCrypt(HWKBENTRY hwkbe, uint flCtrl, ref string pvDest, WKBAREA pvCtrl)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            try
            {
                // Here the control block is marshalled before the text, the reverse of the byte[]
                // overload; both pointers are ready before the native call either way.
                hglobal1 = Marshal.AllocHGlobal(Marshal.SizeOf<WKBAREA>(pvCtrl));
                Marshal.StructureToPtr<WKBAREA>(pvCtrl, hglobal1, false);
                hglobal2 = Serializer.ZeroTerminate(pvDest);
                // cbSrc is the string's character count, not the length of any encoded byte form.
                this.WkbCrypt(hwkbe, flCtrl | 256U, hglobal2, hglobal1, (uint) pvDest.Length, IntPtr.Zero);
                // Only reached on success; PtrToStringAnsi stops at the first zero byte, so output
                // containing a zero byte comes back shortened.
                pvDest = Marshal.PtrToStringAnsi(hglobal2);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }

        public void WkbListPort(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          out WKBSERIAL[] wkbsDest)
        {
            WKBBOXLIST structure1 = (WKBBOXLIST) null;
            IntPtr hglobal = IntPtr.Zero;
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // WKBBOXLIST is a reference type here: a new instance is sized, marshalled into a
                // buffer of that size, filled by the native call and then read back into the same
                // object.
                structure1 = new WKBBOXLIST();
                uint cbDest = (uint) Marshal.SizeOf<WKBBOXLIST>(structure1);
                hglobal = Marshal.AllocHGlobal((int) cbDest);
                Marshal.StructureToPtr<WKBBOXLIST>(structure1, hglobal, false);
                ptr = Serializer.CreateStringPtr(sPort);
                if (this.DllCaller.ListPort2(hwkbsys, flCtrl | 256U, ptr, hglobal, cbDest) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
                Marshal.PtrToStructure<WKBBOXLIST>(hglobal, structure1);
                // Only the first cBox entries of awkbsr are returned, e.g. cBox 2 gives a
                // two-element array; Array.Copy throws if cBox exceeds the length of awkbsr.
                wkbsDest = new WKBSERIAL[(int) structure1.cBox];
                Array.Copy((Array) structure1.awkbsr, (Array) wkbsDest, (long) structure1.cBox);
            }
            catch (Exception ex)
            {
                // Callers that still look at the out variable after catching see null rather than
                // a partial list.
                wkbsDest = (WKBSERIAL[]) null;
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal);
                Marshal.FreeHGlobal(ptr);
            }
        }

        public string[] WkbEnumPorts(HWKBSYSTEM hwkbsys, uint flCtrl)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                // The native call gets a 255-byte buffer for a '|'-separated string, which is
                // split into the result; "A|B" gives two elements, and an empty string gives one
                // empty element.
                ptr = Serializer.CreateStringPtr(255U);
                if (this.DllCaller.EnumPorts2(hwkbsys, flCtrl | 256U, ptr, (uint) byte.MaxValue) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
                return Serializer.GetPtrString(ptr).Split('|');
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Passes 256 as the whole flag set, which the called overload ORs in again without change.
        /// </summary>
        public string[] WkbEnumPorts(HWKBSYSTEM hwkbsys) => this.WkbEnumPorts(hwkbsys, 256U);

        public string[] WkbEnumServers(uint flCtrl)
        {
            IntPtr ptr = IntPtr.Zero;
            string[] strArray = (string[]) null;
            try
            {
                // Same as WkbEnumPorts but with a 1024-byte buffer and no system handle; the text
                // is split before the status is checked, yet the array is only returned on
                // success.
                ptr = Serializer.CreateStringPtr(1024U);
                int num = (int) this.DllCaller.EnumServers2(flCtrl | 256U, ptr, 1024U);
                strArray = Serializer.GetPtrString(ptr).Split('|');
                if (num == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, (HWKBSYSTEM) 0, this);
                return strArray;
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public void WkbQueryEntry(HWKBENTRY hwkbe, out WKBBOXENTRY pvDest)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                pvDest = new WKBBOXENTRY();
                ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WKBBOXENTRY>(pvDest));
                Marshal.StructureToPtr<WKBBOXENTRY>(pvDest, ptr, false);
                // Uses the fixed flag 272 (256 with 16 also set), whatever the caller wants, and a
                // buffer the exact size of WKBBOXENTRY, first filled from a new instance.
                int num = (int) this.DllCaller.QueryEntry2(hwkbe, 272U, ptr, (uint) Marshal.SizeOf<WKBBOXENTRY>(pvDest));
                // The buffer is read back before the status check, so pvDest holds the buffer
                // contents even when the method then throws.
                pvDest = (WKBBOXENTRY) Marshal.PtrToStructure(ptr, typeof (WKBBOXENTRY));
                if (num == 0)
                    throw new WibuKeyException(hwkbe, (HWKBSYSTEM) 0, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public void WkbQueryEntry(HWKBENTRY hwkbe, out WKBOPENENTRY pvDest)
        {
            IntPtr hglobal = IntPtr.Zero;
            try
            {
                pvDest = new WKBOPENENTRY();
                // This overload allocates 32 bytes more than WKBOPENENTRY needs and leaves the
                // buffer uninitialised; only the struct's own size is read back, so the spare tail
                // is never examined.
                int cb = Marshal.SizeOf<WKBOPENENTRY>(pvDest) + 32;
                hglobal = Marshal.AllocHGlobal(cb);
                int num = (int) this.DllCaller.QueryEntry2(hwkbe, 256U, hglobal, (uint) cb);
                pvDest = (WKBOPENENTRY) Marshal.PtrToStructure(hglobal, typeof (WKBOPENENTRY));
                if (num == 0)
                    throw new WibuKeyException(hwkbe, (HWKBSYSTEM) 0, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal);
            }
        }

        public void WkbQueryEntry(HWKBENTRY hwkbe, out WKBBOXDATA pvDest)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                pvDest = new WKBBOXDATA();
                ptr = Marshal.AllocHGlobal(Marshal.SizeOf<WKBBOXDATA>(pvDest));
                Marshal.StructureToPtr<WKBBOXDATA>(pvDest, ptr, false);
                // Flag 288 is 256 with 32 also set.
                int num = (int) this.DllCaller.QueryEntry2(hwkbe, 288U, ptr, (uint) Marshal.SizeOf<WKBBOXDATA>(pvDest));
                // The result is copied into the existing pvDest object rather than a new one,
                // which PtrToStructure only allows when WKBBOXDATA is a class.
                Marshal.PtrToStructure<WKBBOXDATA>(ptr, pvDest);
                if (num == 0)
                    throw new WibuKeyException(hwkbe, (HWKBSYSTEM) 0, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public HWKBSYSTEM WkbAccess(uint flCtrl, WKBACCESS pvCtrl)
        {
            IntPtr hglobal = IntPtr.Zero;
            IntPtr serverName = IntPtr.Zero;
            HWKBSYSTEM hwkbsystem = (HWKBSYSTEM) null;
            try
            {
                serverName = Serializer.ZeroTerminate(pvCtrl.pszServerName);
                // The marshalled WKBACCESS block only has to outlive Access2, as it is freed in
                // the finally block.
                hglobal = Marshal.AllocHGlobal(Marshal.SizeOf<WKBACCESS>(pvCtrl));
                Marshal.StructureToPtr<WKBACCESS>(pvCtrl, hglobal, false);
                hwkbsystem = this.DllCaller.Access2(flCtrl | 256U, hglobal);
                // A zero handle field means failure, and that zero handle is what the exception
                // receives.
                if (hwkbsystem.handle == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsystem, this);
                return hwkbsystem;
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal);
                Marshal.FreeHGlobal(serverName);
            }
        }

        public void WkbRelease(HWKBSYSTEM hwkbsys)
        {
            try
            {
                // Release2 returning zero throws with this system handle and a zero entry.
                if (this.DllCaller.Release2(hwkbsys) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public void WkbQuerySystem(HWKBSYSTEM hwkbsys, uint flCtrl, out WKBSYSTEM pvDest)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                pvDest = new WKBSYSTEM();
                // Same allocate, marshal, call and read-back pattern as the query overloads above,
                // with the caller's flags plus 256; pvDest is replaced even when the call fails.
                uint cb = (uint) Marshal.SizeOf<WKBSYSTEM>(pvDest);
                ptr = Marshal.AllocHGlobal((int) cb);
                Marshal.StructureToPtr<WKBSYSTEM>(pvDest, ptr, false);
                int num = (int) this.DllCaller.QuerySystem2(hwkbsys, flCtrl | 256U, ptr, cb);
                pvDest = (WKBSYSTEM) Marshal.PtrToStructure(ptr, typeof (WKBSYSTEM));
                if (num == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public void WkbQuerySystem(HWKBSYSTEM hwkbsys, uint flCtrl, out WKBOPENENTRY pvDest)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                pvDest = new WKBOPENENTRY();
                // Sized exactly to WKBOPENENTRY, unlike the padded buffer in the WkbQueryEntry
                // overload for the same type.
                uint cb = (uint) Marshal.SizeOf<WKBOPENENTRY>(pvDest);
                ptr = Marshal.AllocHGlobal((int) cb);
                Marshal.StructureToPtr<WKBOPENENTRY>(pvDest, ptr, false);
                int num = (int) this.DllCaller.QuerySystem2(hwkbsys, flCtrl | 256U, ptr, cb);
                pvDest = (WKBOPENENTRY) Marshal.PtrToStructure(ptr, typeof (WKBOPENENTRY));
                if (num == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public void WkbQuerySystem(HWKBSYSTEM hwkbsys, uint flCtrl, out string pvDest)
        {
            IntPtr zero = IntPtr.Zero;
            try
            {
                uint cb = (uint) byte.MaxValue;
                // 255 zero characters become a 256-byte ANSI buffer (255 bytes plus terminator),
                // but the native side is told only 255.
                pvDest = new string('\0', (int) cb);
                zero = Marshal.StringToHGlobalAnsi(pvDest);
                int bytesInRet = (int) this.DllCaller.QuerySystem2(hwkbsys, flCtrl | 256U, zero, cb);
                // The return value is used as a byte count, and PtrToStringAnsi with a length
                // copies exactly that many bytes, zero bytes included; a return of 12 gives a
                // 12-character string and 0 gives an empty one.
                pvDest = Marshal.PtrToStringAnsi(zero, bytesInRet);
                if (bytesInRet != 0)
                    return;
                // A zero count is an error only when the exception built here carries a code other
                // than WKBERROR_NONE; otherwise the method returns with pvDest empty.
                WibuKeyException wibuKeyException = new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
                if (wibuKeyException.ErrCode == WKBERRORTYPE.WKBERROR_NONE)
                    return;
                throw wibuKeyException;
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(zero);
            }
        }

        public void WkbShowQuerySystemDialog(HWKBSYSTEM hwkbsys, uint flCtrlAdd)
        {
            try
            {
                // The values 2 and 256 are ORed into whatever the caller passes; no buffer and a
                // zero size are given, so nothing is read back.
                uint flCtrl = flCtrlAdd | 2U | 256U;
                if (this.DllCaller.QuerySystem2(hwkbsys, flCtrl, IntPtr.Zero, 0U) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public void WkbQueryPort(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          out WKBPORTNAME pvDest)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            try
            {
                pvDest = new WKBPORTNAME();
                // Two unmanaged blocks are used, the result struct and the port name; both are
                // freed in finally whichever step fails, and pvDest is replaced before the status
                // is checked.
                uint cb = (uint) Marshal.SizeOf<WKBPORTNAME>(pvDest);
                hglobal1 = Marshal.AllocHGlobal((int) cb);
                Marshal.StructureToPtr<WKBPORTNAME>(pvDest, hglobal1, false);
                hglobal2 = Serializer.CreateStringPtr(sPort);
                int num = (int) this.DllCaller.QueryPort2(hwkbsys, flCtrl | 256U, hglobal2, hglobal1, cb);
                pvDest = (WKBPORTNAME) Marshal.PtrToStructure(hglobal1, typeof (WKBPORTNAME));
                if (num == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }

        public void WkbQueryPort(HWKBSYSTEM hwkbsys, uint flCtrl, string sPort, out WKBPORT pvDest)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            try
            {
                pvDest = new WKBPORT();
                // Same flow as the WKBPORTNAME overload, with a WKBPORT result.
                uint cb = (uint) Marshal.SizeOf<WKBPORT>(pvDest);
                hglobal1 = Marshal.AllocHGlobal((int) cb);
                Marshal.StructureToPtr<WKBPORT>(pvDest, hglobal1, false);
                hglobal2 = Serializer.CreateStringPtr(sPort);
                int num = (int) this.DllCaller.QueryPort2(hwkbsys, flCtrl | 256U, hglobal2, hglobal1, cb);
                pvDest = (WKBPORT) Marshal.PtrToStructure(hglobal1, typeof (WKBPORT));
                if (num == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }

        public void WkbQueryPort(HWKBSYSTEM hwkbsys, uint flCtrl, string sPort, out string pvDest)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            try
            {
                uint cbDest = (uint) byte.MaxValue;
                // Serializer.CreateStringPtr supplies the output buffer for a size of 255 and also
                // assigns pvDest, which is then replaced by the text up to the first zero byte
                // even if the call throws.
                hglobal1 = Serializer.CreateStringPtr(out pvDest, (int) cbDest);
                hglobal2 = Serializer.CreateStringPtr(sPort);
                int num = (int) this.DllCaller.QueryPort2(hwkbsys, flCtrl | 256U, hglobal2, hglobal1, cbDest);
                pvDest = Marshal.PtrToStringAnsi(hglobal1);
                if (num == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }

        public void WkbListBox(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          WKBSERIAL pwkbsr,
          out WKBBOXDATA pvDest)
        {
            object pvDest1 = (object) null;
            try
            {
                // The public WkbListBox overloads box their value into an object, let the internal
                // overload marshal and fill it, then cast it back; the size passed on is taken
                // from the new instance.
                pvDest = new WKBBOXDATA();
                uint cbDest = (uint) Marshal.SizeOf<WKBBOXDATA>(pvDest);
                pvDest1 = (object) pvDest;
                this.WkbListBox(hwkbsys, flCtrl, sPort, pwkbsr, ref pvDest1, cbDest);
                pvDest = (WKBBOXDATA) pvDest1;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public void WkbListBox(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          WKBSERIAL pwkbsr,
          out WKBBOXCONFIG pvDest)
        {
            object pvDest1 = (object) null;
            try
            {
                // Same boxing round trip as the WKBBOXDATA overload, with a WKBBOXCONFIG result.
                pvDest = new WKBBOXCONFIG();
                uint cbDest = (uint) Marshal.SizeOf<WKBBOXCONFIG>(pvDest);
                pvDest1 = (object) pvDest;
                this.WkbListBox(hwkbsys, flCtrl, sPort, pwkbsr, ref pvDest1, cbDest);
                pvDest = (WKBBOXCONFIG) pvDest1;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public void WkbListBox(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          WKBSERIAL pwkbsr,
          ref WKBEXTMEM pvDest)
        {
            object pvDest1 = (object) null;
            try
            {
                // abData is always replaced with a new 32-byte array, dropping any caller data,
                // while a caller-supplied abSignature is kept and sent to the native call, so both
                // arrays exist before the struct is sized and marshalled.
                pvDest.abData = new byte[32];
                if (pvDest.abSignature == null)
                    pvDest.abSignature = new byte[8];
                uint cbDest = (uint) Marshal.SizeOf<WKBEXTMEM>(pvDest);
                pvDest1 = (object) pvDest;
                this.WkbListBox(hwkbsys, flCtrl, sPort, pwkbsr, ref pvDest1, cbDest);
                pvDest = (WKBEXTMEM) pvDest1;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        internal void WkbListBox(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          WKBSERIAL pwkbsr,
          ref object pvDest,
          uint cbDest)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            IntPtr hglobal3 = IntPtr.Zero;
            try
            {
                // The serial is marshalled as an input block of its own size.
                hglobal1 = Marshal.AllocHGlobal(Marshal.SizeOf<WKBSERIAL>(pwkbsr));
                Marshal.StructureToPtr<WKBSERIAL>(pwkbsr, hglobal1, false);
                // cbDest comes from the caller, not from pvDest, so the buffer is as large as the
                // public overload measured.
                hglobal2 = Marshal.AllocHGlobal((int) cbDest);
                // The object is marshalled in first so the native call sees its current fields; on
                // success the buffer is read back into the same object.
                Marshal.StructureToPtr(pvDest, hglobal2, false);
                hglobal3 = Serializer.CreateStringPtr(sPort);
                if (this.DllCaller.ListBox2(hwkbsys, flCtrl | 256U, hglobal3, hglobal1, hglobal2, cbDest) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
                Marshal.PtrToStructure(hglobal2, pvDest);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal3);
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }

        public void WkbProgram(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          WKBSERIAL pwkbsr,
          WKBPROGRAM pvPgmData)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            IntPtr hglobal3 = IntPtr.Zero;
            try
            {
                Encoding.Default.GetBytes(sPort);
                // Input only: the serial and program data are marshalled to unmanaged memory, and
                // nothing is read back after Program2.
                hglobal1 = Marshal.AllocHGlobal(Marshal.SizeOf<WKBSERIAL>(pwkbsr));
                Marshal.StructureToPtr<WKBSERIAL>(pwkbsr, hglobal1, false);
                hglobal2 = Marshal.AllocHGlobal(Marshal.SizeOf<WKBPROGRAM>(pvPgmData));
                Marshal.StructureToPtr<WKBPROGRAM>(pvPgmData, hglobal2, false);
                hglobal3 = Serializer.CreateStringPtr(sPort);
                if (this.DllCaller.Program2(hwkbsys, flCtrl | 256U, hglobal3, hglobal1, hglobal2) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal3);
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }

        public void WkbProgram(
          HWKBSYSTEM hwkbsys,
          uint flCtrl,
          string sPort,
          WKBSERIAL pwkbsr,
          WKBEXTMEM pvPgmData)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            IntPtr hglobal3 = IntPtr.Zero;
            try
            {
                // Same as the WKBPROGRAM overload with a WKBEXTMEM data block; only the order of
                // the frees differs.
                hglobal1 = Marshal.AllocHGlobal(Marshal.SizeOf<WKBSERIAL>(pwkbsr));
                Marshal.StructureToPtr<WKBSERIAL>(pwkbsr, hglobal1, false);
                hglobal2 = Marshal.AllocHGlobal(Marshal.SizeOf<WKBEXTMEM>(pvPgmData));
                Marshal.StructureToPtr<WKBEXTMEM>(pvPgmData, hglobal2, false);
                hglobal3 = Serializer.CreateStringPtr(sPort);
                if (this.DllCaller.Program2(hwkbsys, flCtrl | 256U, hglobal3, hglobal1, hglobal2) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, hwkbsys, this);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
                Marshal.FreeHGlobal(hglobal3);
            }
        }

        public void WkxGetRemoteContext(WKXRMT_CONTEXT pwkxRtc, WKXTSTATUS pwkxStatus)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            try
            {
                // Only the status block is read back into the caller's WKXTSTATUS object, and only
                // on success; any change the native side makes to the context block is lost when
                // it is freed.
                hglobal2 = Marshal.AllocHGlobal(Marshal.SizeOf<WKXRMT_CONTEXT>(pwkxRtc));
                Marshal.StructureToPtr<WKXRMT_CONTEXT>(pwkxRtc, hglobal2, false);
                hglobal1 = Marshal.AllocHGlobal(Marshal.SizeOf<WKXTSTATUS>(pwkxStatus));
                Marshal.StructureToPtr<WKXTSTATUS>(pwkxStatus, hglobal1, false);
                if (this.DllCaller.GetRemoteContext2(hglobal2, hglobal1) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, (HWKBSYSTEM) 0, this);
                Marshal.PtrToStructure<WKXTSTATUS>(hglobal1, pwkxStatus);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }

        public void WkxSetRemoteUpdate(WKXRMT_UPDATE pwkxRtu, WKXTSTATUS pwkxStatus)
        {
            IntPtr hglobal1 = IntPtr.Zero;
            IntPtr hglobal2 = IntPtr.Zero;
            try
            {
                // Mirrors WkxGetRemoteContext for an update block: pwkxRtu is input only, and
                // pwkxStatus is refreshed in place when SetRemoteUpdate2 succeeds.
                hglobal1 = Marshal.AllocHGlobal(Marshal.SizeOf<WKXRMT_UPDATE>(pwkxRtu));
                Marshal.StructureToPtr<WKXRMT_UPDATE>(pwkxRtu, hglobal1, false);
                hglobal2 = Marshal.AllocHGlobal(Marshal.SizeOf<WKXTSTATUS>(pwkxStatus));
                Marshal.StructureToPtr<WKXTSTATUS>(pwkxStatus, hglobal2, false);
                if (this.DllCaller.SetRemoteUpdate2(hglobal1, hglobal2) == 0)
                    throw new WibuKeyException((HWKBENTRY) 0, (HWKBSYSTEM) 0, this);
                Marshal.PtrToStructure<WKXTSTATUS>(hglobal2, pwkxStatus);
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                Marshal.FreeHGlobal(hglobal1);
                Marshal.FreeHGlobal(hglobal2);
            }
        }
    }
}
