/*
 * Wraps native queries of a CodeMeter License Server into managed structs. The constructor picks a
 * native binding by bitness. Each query allocates an unmanaged buffer and calls the native
 * function through that binding. It then marshals the buffer into a raw struct, copies its fields
 * into a public struct and frees the buffer in a finally block. The calls chain: QueryNetServer
 * yields cAvailCluster, which QueryNetCluster uses as its cluster count, and each cluster's
 * ClusterID is the input of QueryNetUser.
 */
using System.Runtime.InteropServices;

namespace WibuKey
{
    public class ServerMonitor
    {
        /// <summary>
        /// Set once in the constructor. It stays null when DllImports reports neither 32 nor 64
        /// bits.
        /// </summary>
        internal DllImports DllCaller;

        public ServerMonitor()
        {
            if (DllImports.Is32Bit)
            {
                DllCaller = new Dll32();
            }
            else if (DllImports.Is64Bit)
            {
                DllCaller = new Dll64();
            }
        }

        /// <summary>
        /// Queries the properties of the CodeMeter License Server.
        /// </summary> 
        /// <param name="hwkbsys">Identifies the CodeMeter system. This handle can be
        /// retrieved using WkbOpenCmSys.</param>
        /// <returns> The properties of the CodeMeter License Server.</returns>
        public WKM_SERVER QueryNetServer(HWKBSYSTEM hwkbsys)
        {
            WKM_SERVER WkmServer = new WKM_SERVER();
            SERVER_ORIG WkmServerorig = new SERVER_ORIG();
            IntPtr pWkmServer = IntPtr.Zero;

            try
            {
                uint dcQueryList = 0x000C0100;
                // The buffer size of 228 bytes is also passed to the native call as the buffer
                // length, so the two values must change together.
                pWkmServer = Marshal.AllocHGlobal(228);

                int returnValue = DllCaller.QueryNetServer(hwkbsys, dcQueryList, pWkmServer, 228);
                // A zero return counts as failure and becomes a WibuKeyException. The finally
                // block still frees the buffer.
                if (returnValue == 0) // Error
                {
                    throw new WibuKeyException(HWKBENTRY.NUL, hwkbsys, null);
                }

                // SERVER_ORIG must match the native layout byte for byte, because its fields are
                // copied straight out of the buffer.
                WkmServerorig = (SERVER_ORIG)Marshal.PtrToStructure(pWkmServer, typeof(SERVER_ORIG));

                WkmServer.cAvailCluster = WkmServerorig.cAvailCluster;
                WkmServer.cUsedCluster = WkmServerorig.cUsedCluster;
                WkmServer.iUpdate = WkmServerorig.idUpdate;
                WkmServer.CtrlFlags = WkmServerorig.ulCtrl;
                WkmServer.IPAddr.aus = WkmServerorig.wkbia;
                WkmServer.Name = Serializer.GetString(WkmServerorig.ServerData);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                //release memory
                Marshal.FreeHGlobal(pWkmServer);
                pWkmServer = IntPtr.Zero;
            }
            return WkmServer;
        }

        /// <summary>
        /// Queries the list of users in a cluster of the CodeMeter License Server.
        /// </summary> 
        /// <param name="hwkbsys">Identifies the CodeMeter system. This handle can be
        /// retrieved using WkbOpenCmSys.</param>
        /// <param name="ClusterInfo">The data of the CodeMeter License Server's cluster to query.</param>
        /// <returns> The users of the CodeMeter License Server.</returns>
        public WKM_USER[] QueryNetUser(HWKBSYSTEM hwkbsys, WKM_CLUSTER ClusterInfo)
        {
            USERLIST_ORIG WkmUserorig = new USERLIST_ORIG();
            // Stays empty when no call succeeds or the server reports zero entries, so the caller
            // gets an empty array, not null.
            WKM_USER[] WkmUser = new WKM_USER[0];
            IntPtr pWkmUser = IntPtr.Zero;
            try
            {
                // The buffer holds one USERLIST_ORIG, so each native call returns one user entry,
                // chosen by index.
                pWkmUser = Marshal.AllocHGlobal(Marshal.SizeOf(WkmUserorig));

                int i = 0;
                // A do-while runs index 0 once before cEntry is known. The reply's cEntry then
                // bounds the loop: with cEntry 3, indices 0, 1 and 2 are queried. If the first
                // call fails, cEntry keeps its default of 0 and the loop stops after one pass.
                do
                {
                    if (DllCaller.QueryNetUser(hwkbsys, 0x000C0108,
                                                 ClusterInfo.ClusterID,
                                                 (uint)i, pWkmUser,
                                                 (uint)Marshal.SizeOf(WkmUserorig)) != 0) // No Error
                    {
                        WkmUserorig = (USERLIST_ORIG)Marshal.PtrToStructure(pWkmUser, typeof(USERLIST_ORIG));

                        if (WkmUserorig.cEntry != 0)
                        {
                            // The array is replaced by one of cEntry length only when the current
                            // one is shorter.
                            if (WkmUser.Length < WkmUserorig.cEntry)
                            {
                                WkmUser = new WKM_USER[WkmUserorig.cEntry];
                            }
                            int[] offsets = new int[3];
                            // The native offsets count from the start of the whole struct.
                            // Subtracting (struct size − 200) rebases them to where the code takes
                            // UserData to begin. With a struct size of 300, an offset of 120
                            // becomes 20.
                            offsets[0] = (int)WkmUserorig.awkmusr.ofszComputer - (Marshal.SizeOf(WkmUserorig) - 200);
                            offsets[1] = (int)WkmUserorig.awkmusr.ofszAppName - (Marshal.SizeOf(WkmUserorig) - 200);
                            offsets[2] = (int)WkmUserorig.awkmusr.ofszUserName - (Marshal.SizeOf(WkmUserorig) - 200);

                            string[] data = Serializer.GetStringsFromOffsets(WkmUserorig.UserData, offsets);

                            // The names are set only when all three strings are found. Otherwise
                            // those fields keep their defaults.
                            if (data.Length == 3)
                            {
                                WkmUser[i].ComputerName = data[0];
                                WkmUser[i].AppName = data[1];

                                // UserName is left unset when it equals the computer name.
                                if (data[2] != data[0])
                                {
                                    WkmUser[i].UserName = data[2];
                                }
                            }

                            WkmUser[i].ComputerIP = WkmUserorig.awkmusr.wkbiaComputer;
                            WkmUser[i].ConnectionID = WkmUserorig.awkmusr.idConnection;
                            WkmUser[i].cSharedConnection = WkmUserorig.awkmusr.cSharedConnection;
                            WkmUser[i].CtrlFlags = WkmUserorig.awkmusr.ulCtrl;
                            WkmUser[i].UserID = WkmUserorig.awkmusr.idUser;
                            // Both timestamps are converted from the native WKBTIMESTAMP form by
                            // Serializer.
                            WkmUser[i].AccessTime = Serializer.GetDateFromWKBTIMESTAMP(WkmUserorig.awkmusr.wkbtsAccess);
                            WkmUser[i].LogonTime = Serializer.GetDateFromWKBTIMESTAMP(WkmUserorig.awkmusr.wkbtsLogon);
                        }
                    }
                    i++;
                }
                while (i < WkmUserorig.cEntry);
                return WkmUser;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                //release memory
                Marshal.FreeHGlobal(pWkmUser);
                pWkmUser = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Queries the list of CodeMeter License Server clusters.
        /// </summary> 
        /// <param name="hwkbsys">Identifies the CodeMeter system. This handle can be
        /// retrieved using WkbOpenCmSys.</param>
        /// <param name="ServerInfo">The data of the CodeMeter License Server.</param>
        /// <returns> The list of CodeMeter License Server clusters.</returns>
        public WKM_CLUSTER[] QueryNetCluster(HWKBSYSTEM hwkbsys, WKM_SERVER ServerInfo)
        {
            WKM_CLUSTER[] WkmCluster = new WKM_CLUSTER[0];
            WKM_CLUSTERLIST WkmClusterorig = new WKM_CLUSTERLIST();

            // Allocated before the try block, so a failing allocation throws before any native
            // call is made, and the finally block is never entered.
            IntPtr pWkmCluster = Marshal.AllocHGlobal(Marshal.SizeOf(WkmClusterorig));

            try
            {
                // A server with zero clusters returns an empty array without any native call.
                if (ServerInfo.cAvailCluster != 0)
                {
                    WkmCluster = new WKM_CLUSTER[ServerInfo.cAvailCluster];
                    uint dcQueryList = 0x000C0100;
                    // An index whose native call returns zero keeps a default WKM_CLUSTER entry,
                    // so the array length always equals cAvailCluster.
                    for (int i = 0; i < ServerInfo.cAvailCluster; i++)
                    {
                        if (DllCaller.QueryNetCluster(hwkbsys, dcQueryList, (uint)i, pWkmCluster,
                                                     (uint)Marshal.SizeOf(WkmClusterorig)) != 0) //No Error
                        {
                            WkmClusterorig = (WKM_CLUSTERLIST)Marshal.PtrToStructure(pWkmCluster, typeof(WKM_CLUSTERLIST));

                            WkmCluster[i].cFreeUser = WkmClusterorig.awkmclu.cFreeUser;
                            WkmCluster[i].ClusterID = WkmClusterorig.awkmclu.idCluster;
                            WkmCluster[i].cMaxUser = WkmClusterorig.awkmclu.cMaxUser;
                            WkmCluster[i].CtrlFlags = WkmClusterorig.awkmclu.ulCtrl;
                            WkmCluster[i].FirmCode = WkmClusterorig.awkmclu.ulFirmCode;
                            WkmCluster[i].UserCode = WkmClusterorig.awkmclu.ulUserCode;
                            WkmCluster[i].Name = Serializer.GetString(WkmClusterorig.awkmclu.ClusterData);
                        }
                    }
                }
                return WkmCluster;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                //release memory
                Marshal.FreeHGlobal(pWkmCluster);
                pWkmCluster = IntPtr.Zero;
            }
        }
    }
}
