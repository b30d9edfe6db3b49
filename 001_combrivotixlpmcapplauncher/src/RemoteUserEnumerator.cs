namespace com.brivotix.lpmc.app.launcher
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Lists the users of a machine's sessions through the Remote Desktop Services API.
    /// </summary>
    public static class RemoteUserEnumerator
    {
        /// <summary>
        /// These values go straight to WTSQuerySessionInformation, so they must equal those of the
        /// native enumeration.
        /// </summary>
        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7
        }

        /// <summary>
        /// Field order and sequential layout must match the native entry, since entries are read
        /// from raw memory by offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public int SessionID;
            public string pWinStationName;
            public int State;
        }

        [DllImport("wtsapi32.dll")]
        private static extern IntPtr WTSOpenServer(string pServerName);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Adds "DOMAIN\user" for each session of the machine that has a user.
        /// </summary>
        public static void ListUsers(string machineName, ref List<string> users)
        {
            IntPtr server = WTSOpenServer(machineName);
            try
            {
                IntPtr sessionInfo;
                int count;
                // Reserved must be 0 and Version 1; on failure nothing is added and the finally
                // block still closes the handle.
                if (!WTSEnumerateSessions(server, 0, 1, out sessionInfo, out count))
                {
                    return;
                }
                // Entries are contiguous, so entry i starts at sessionInfo + i * size; the third,
                // for example, is at sessionInfo + 2 * size.
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.PtrToStructure(sessionInfo + i * size, typeof(WTS_SESSION_INFO));
                    string user = querySessionString(server, session.SessionID, WTS_INFO_CLASS.WTSUserName);
                    // A session with no signed-in user gives an empty name and a failed query
                    // gives null; both are skipped.
                    if (!string.IsNullOrEmpty(user))
                    {
                        users.Add(querySessionString(server, session.SessionID, WTS_INFO_CLASS.WTSDomainName) + "\\" + user);
                    }
                }
                WTSFreeMemory(sessionInfo);
            }
            finally
            {
                WTSCloseServer(server);
            }
        }

        private static string querySessionString(IntPtr server, int sessionId, WTS_INFO_CLASS infoClass)
        {
            IntPtr buffer;
            int bytes;
            // Returns null on failure so that a caller can tell it apart from an empty name.
            if (!WTSQuerySessionInformation(server, sessionId, infoClass, out buffer, out bytes))
            {
                return null;
            }
            // PtrToStringAnsi matches the ANSI entry points that these imports bind to under the
            // default character set.
            string value = Marshal.PtrToStringAnsi(buffer);
            WTSFreeMemory(buffer);
            return value;
        }
    }
}
