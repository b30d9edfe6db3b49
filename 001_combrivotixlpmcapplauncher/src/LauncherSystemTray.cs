using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;

namespace com.brivotix.lpmc.app.launcher
{
    class LauncherSystemTray : ILauncher
    {
        private readonly  bool isNonSudo;
        public LauncherSystemTray(bool isnonsudo)
        {
            isNonSudo = isnonsudo;
        }

        public void launch(string username, string appArgs)
        {            
            // Non-sudo mode starts the tray directly in the current session. It skips the kill and
            // per-user launch and writes no exit token.
            if(isNonSudo)
            {
                //If launched in non sudo mode, launch sytem tray and return.
                //launch bundled jre java
                Console.WriteLine("javapath:" + PathUtil.getJrePath());
                // JAVA_HOME comes from getJrePath, while the executable comes from
                // getSystemTrayJavaPath.
                Environment.SetEnvironmentVariable("JAVA_HOME", PathUtil.getJrePath());
              
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = PathUtil.getSystemTrayJavaPath();
                startInfo.Arguments = @" -DLOG_DIR=""" + PathUtil.getLpmcLogDirectory() + @""" -jar """ + PathUtil.getSystemtrayJarPath() + @"""";
                Console.WriteLine("startInfo.Arguments:" + startInfo.Arguments);
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                process.StartInfo = startInfo;
                process.Start();
                return;                 
            }

            // kill existing syatray processes if exists.

            LauncherSystrayKill systrayKill = new LauncherSystrayKill();
            // Kills running tray processes for every user before relaunching, not only this
            // user's.
            systrayKill.launch(username, appArgs);

            // 1. get array of processes that are running on user session
            List<Process> userPrograms = ProcessManager.GetProcessNotSystemOwned(ProcessManager.GetRunningProcessOnUserSessions());

            // 2. collect current running process usernames per user session and on local machine
            List<string> usernames = new List<string>();
            RemoteUserEnumerator.ListUsers(Environment.MachineName, ref usernames);

            // 3. launch system tray for provided username
            foreach (Process process in userPrograms)
            {
                // i. collect process username and compare
                if (ProcessManager.StripDomainFromUsername(ProcessManager.GetProcessUser(process)).Equals(username, StringComparison.OrdinalIgnoreCase))
                {
                    // a. launch system tray (assuming provided username is not a system account)
                    if (launchAsUser(process))
                    {
                        // Stops after the first successful launch, so the user gets a single tray.
                        break; // b. exit launch if success
                    }
                }
            }

            // 4. send exit token to process reading Console stream
            Console.WriteLine("::exit::");
        }

        private bool launchAsUser(Process process)
        {
            //establish new profile
            ProcessAsUser processAsUser = new ProcessAsUser();
            //process user was either a SYSTEM or actual user account bypass if system account
            return processAsUser.Launch(getSystemTrayCommand(), process.Id, false);
        }

        public static string getSystemTrayCommand()
        {
            //java path would be <InstallLocation>\jre\bin\java.exe
            return "\"" + PathUtil.getSystemTrayJavaPath() + "\"" + @" -DLOG_DIR=""" + PathUtil.getLpmcLogDirectory() + @""" -jar " + "\"" + PathUtil.getSystemtrayJarPath() + "\"";
        }
    }
}
