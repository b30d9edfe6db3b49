using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;

namespace com.brivotix.lpmc.app.launcher
{
    class LauncherProxyAgent : ILauncher
    {
        /// <summary>
        /// Launches the proxy agent in the session of a user process whose owner matches username,
        /// ignoring case and domain. Further matching processes are tried only while launches fail.
        /// </summary>
        public void launch(string username, string appArgs)
        {
            // 1. get array of processes that are running on user session
            List<Process> userPrograms = ProcessManager.GetProcessNotSystemOwned(ProcessManager.GetRunningProcessOnUserSessions());

            // 2 get array of all likely/possible logged in usernames
            List<string> usernames = new List<string>();
            RemoteUserEnumerator.ListUsers(Environment.MachineName, ref usernames);

            // 3. check if provided username is one of active logged in users
            bool success = false;
            foreach (Process process in userPrograms)
            {
                // 4. match running process username to current matching usernames  
                if (ProcessManager.StripDomainFromUsername(ProcessManager.GetProcessUser(process)).Equals(username, StringComparison.OrdinalIgnoreCase))
                {
                    // 5. found matching process owning user so launch proxy
                    success = launchAsUser(process);

                    // 6. break if successful
                    if (success)
                    {
                        break;
                    }
                }
            }

            // 7. otherwise report failure if not successful
            if (!success)
            {
                // Writes "LPMCProxyAgent::FailedToLaunch::<username>" to stderr when there is no
                // match or every launch failed. Nothing else reports the failure.
                string error = string.Format("LPMCProxyAgent::FailedToLaunch::{0}", username);
                Console.Error.WriteLine(error);
            }
        }

        private bool launchAsUser(Process process)
        {
            //establish new profile
            ProcessAsUser processAsUser = new ProcessAsUser();
            //process user was either a SYSTEM or actual user account bypass if system account
            return processAsUser.Launch(getCommandAndArgsQuoted(), process.Id, true);
        }

        private string getCommandAndArgsQuoted()
        {
            // Both paths come from environment variables set by the caller, and an unset one
            // leaves its quoted part empty. Example result: "\"C:\jre\bin\java.exe\" -jar
            // \"C:\agent\proxy.jar\"".
            String proxyAgentExePath = Environment.GetEnvironmentVariable("PROXY_AGENT_PATH");
            string javaPath = Environment.GetEnvironmentVariable("JAVA_PATH");

            //Command line format is --> java -jar <proxy agent path>
            string cmd = "\"" + javaPath + "\"" + " -jar " + "\"" + proxyAgentExePath + "\"";

            return cmd;
        }
    }
}
