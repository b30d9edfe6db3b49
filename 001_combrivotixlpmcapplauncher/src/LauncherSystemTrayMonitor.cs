/*
 * For every non-system user that owns processes in an interactive session, checks that explorer
 * runs for that user. It then checks whether a process whose command line contains the tray app
 * name is owned by that user. If none is, it starts the tray command in that user's session
 * through ProcessAsUser, using one of the user's running processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;

namespace com.brivotix.lpmc.app.launcher
{
    class LauncherSystemTrayMonitor : ILauncher
    {
        public void launch(string username, string appArgs)
        {
            // 1. Get all processes running under user session
            List<Process> userProcesses = ProcessManager.GetProcessNotSystemOwned(ProcessManager.GetRunningProcessOnUserSessions());

            // 2. Extract unique usernames from user processes
            HashSet<string> activeUsernames = new HashSet<string>();
            // The HashSet uses its default case-sensitive comparer, so "User1" and "user1" would
            // be kept as two entries and each checked separately.
            foreach (Process proc in userProcesses)
            {
                string user = ProcessManager.StripDomainFromUsername(ProcessManager.GetProcessUser(proc));
                if (!string.IsNullOrEmpty(user))
                {
                    activeUsernames.Add(user);
                }
            }
            // 3. For each active user, check if system tray app is running
            foreach (string user in activeUsernames)
            {
                // Check if Explorer is running for this user
                if (!IsExplorerRunningForUser(user))
                {
                    // Users without an explorer process are treated as having no desktop, and no
                    // tray launch is attempted for them.
                    Console.WriteLine("No desktop session for user: " + user + ". Skipping launch.");
                    continue;
                }
                bool isRunning = false;
                // LIKE with % on both sides matches the tray app name anywhere in the full command
                // line.
                using (ManagementObjectSearcher sysTrayCmdSearcher = new ManagementObjectSearcher(
                    "Select * From Win32_Process Where CommandLine LIKE \"%lpmc-systemtray-app%\""))
                using (ManagementObjectCollection sysTrayCmdProcesses = sysTrayCmdSearcher.Get())
                foreach (ManagementObject checkproc in sysTrayCmdProcesses)
                {
                    try
                    {
                        string procUsername = string.Empty;
                        string procDomain = string.Empty;
                        // GetOwner fills this array with the user and domain. A non-zero return
                        // code leaves procUsername empty, so that process never matches.
                        object[] owner = new object[] { string.Empty, string.Empty };
                        if (Convert.ToInt32(checkproc.InvokeMethod("GetOwner", owner)) == 0)
                        {
                            procUsername = (string)owner[0];
                        }

                        // Only the user part is compared; a same-named account in another domain
                        // counts as already running.
                        if (procUsername.Equals(user, StringComparison.OrdinalIgnoreCase))
                        {
                            isRunning = true;
                            break;
                        }
                    }
                    catch {}
                }
                if (!isRunning)
                {
                    Console.WriteLine("System tray app not running for user: " + user + ". Launching...");

                    // Launch as the user
                    launchSystemTrayApp(user, appArgs);
                }
                else
                {
                    Console.WriteLine("System tray app already running for user: " + user);
                }
            }
        }

        /// <summary>
        /// Re-reads the session processes and tries each one owned by the user until a launch
        /// succeeds. The ::exit:: line is written after every attempt, whether or not a launch
        /// worked.
        /// </summary>
        private void launchSystemTrayApp(string username, string appArgs)
        {
            List<Process> userPrograms = ProcessManager.GetProcessNotSystemOwned(ProcessManager.GetRunningProcessOnUserSessions());
            List<string> usernames = new List<string>();
            RemoteUserEnumerator.ListUsers(Environment.MachineName, ref usernames);
            foreach (Process process in userPrograms)
            {
                if (ProcessManager.StripDomainFromUsername(ProcessManager.GetProcessUser(process)).Equals(username, StringComparison.OrdinalIgnoreCase))
                {
                    if (launchAsUser(process))
                    {
                        break;
                    }
                }
            }
            Console.WriteLine("::exit::");
        }

        private bool launchAsUser(Process process)
        {
            ProcessAsUser processAsUser = new ProcessAsUser();
            return processAsUser.Launch(getSystemTrayCommand(), process.Id, false);
        }

        public static string getSystemTrayCommand()
        {
            // Example: "C:\app\jre\bin\java.exe" -DLOG_DIR="C:\logs" -jar "C:\app\tray.jar", with
            // every path quoted.
            return "\"" + PathUtil.getSystemTrayJavaPath() + "\"" + " -DLOG_DIR=\"" + PathUtil.getLpmcLogDirectory() + "\" -jar \"" + PathUtil.getSystemtrayJarPath() + "\"";
        }
        /// <summary>
        /// Matches explorer owners by user name alone, ignoring case and any domain part.
        /// </summary>
        private bool IsExplorerRunningForUser(string username)
        {
            // Find explorer.exe processes
            Process[] explorerProcesses = Process.GetProcessesByName("explorer");
            foreach (Process proc in explorerProcesses)
            {
                string user = ProcessManager.StripDomainFromUsername(ProcessManager.GetProcessUser(proc));
                if (user.Equals(username, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
