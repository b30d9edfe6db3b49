/*
 * Picks out the processes that run in user sessions and are not owned by built-in service
 * accounts, taking session and owner data from WMI rather than from Process.
 * GetRunningProcessOnUserSessions turns WMI process ids into Process objects.
 * GetProcessNotSystemOwned then asks WMI for each one's owner through GetProcessUser and reduces
 * it with StripDomainFromUsername before checking it against the fixed account list, which is the
 * only shared state.
 */
namespace com.brivotix.lpmc.app.launcher
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Management;

    /// <summary>
    /// Finds processes by session and owner through WMI's Win32_Process, which knows both for
    /// every process.
    /// </summary>
    public static class ProcessManager
    {
        /// <summary>
        /// Bare names, compared ignoring case after the domain is stripped, so "NT
        /// AUTHORITY\SYSTEM" and "nt authority\system" both match.
        /// </summary>
        private static readonly string[] systemAccounts = { "SYSTEM", "LOCAL SERVICE", "NETWORK SERVICE" };

        /// <summary>
        /// Processes outside session 0, where services run; one that ends meanwhile is left out.
        /// </summary>
        public static List<Process> GetRunningProcessOnUserSessions()
        {
            List<Process> processes = new List<Process>();
            // Only ProcessId is selected because the Process object is fetched by id; the session
            // filter is evaluated by WMI.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Process WHERE SessionId != 0"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject result in results)
                {
                    try
                    {
                        processes.Add(Process.GetProcessById(Convert.ToInt32(result["ProcessId"])));
                    }
                    catch (ArgumentException) { }
                }
            }
            return processes;
        }

        public static List<Process> GetProcessNotSystemOwned(List<Process> processes)
        {
            return processes.Where(process =>
            {
                string user = StripDomainFromUsername(GetProcessUser(process));
                // An unreadable owner gives "", which stripping leaves as "", so such processes
                // are dropped along with the service accounts.
                return user != "" && !systemAccounts.Contains(user, StringComparer.OrdinalIgnoreCase);
            }).ToList();
        }

        /// <summary>
        /// Returns "DOMAIN\user", or "" when the owner can't be read.
        /// </summary>
        public static string GetProcessUser(Process process)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ProcessId = " + process.Id))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject result in results)
                    {
                        object[] owner = new object[] { string.Empty, string.Empty };
                        // GetOwner writes the user into owner[0] and the domain into owner[1] and
                        // returns 0 on success; any other result falls through to the "" return.
                        if (Convert.ToInt32(result.InvokeMethod("GetOwner", owner)) == 0)
                        {
                            return owner[1] + "\\" + owner[0];
                        }
                    }
                }
            }
            catch (Exception) { }
            return "";
        }

        public static string StripDomainFromUsername(string username)
        {
            // Keeps the text after the first backslash: "PC1\alice" gives "alice". With no
            // backslash, IndexOf gives -1, so Substring(0) returns the whole string.
            return username.Substring(username.IndexOf('\\') + 1);
        }
    }
}
