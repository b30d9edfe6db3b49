using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Management;

namespace com.brivotix.lpmc.app.launcher
{
    class LauncherSystemTrayRestart : ILauncher
    {       
        /// <summary>
        /// For each running tray, starts a new one in that process's session first. The old one is
        /// killed only after the start succeeded, so a failed launch leaves the existing tray
        /// running.
        /// </summary>
        public void launch(string username, string appArgs)
        {            
            //search process with common line containing lpmc-systemtray-app

            ManagementObjectSearcher sysTrayCmdSearcher = new ManagementObjectSearcher(
                "Select * From Win32_Process Where CommandLine LIKE \"%lpmc-systemtray-app%\"");            

            foreach (ManagementObject systemTrayProcess in sysTrayCmdSearcher.Get())
            {
                string cmd = (string)systemTrayProcess.GetPropertyValue("CommandLine");
                Console.WriteLine("CommandLine = " + cmd);
                string procId = systemTrayProcess.GetPropertyValue("ProcessId").ToString();
                Console.WriteLine("ProcessId = " + procId);
                // The WMI ProcessId goes through its string form to compare with Process.Id.
                int processId = int.Parse(procId);
                Process[] allProcesses = Process.GetProcesses();
                foreach(Process process in allProcesses)
                {
                    if(process.Id == processId)
                    {
                        //establish new profile
                        ProcessAsUser processAsUser = new ProcessAsUser();
                        
                        //process user was either a SYSTEM or actual user account bypass if system account
                        if(!processAsUser.Launch(LauncherSystemTray.getSystemTrayCommand(), process.Id, false))
                        {
                            break; //do not kill existing process if error encountered
                        }
                        //kill existing systry process
                        process.Kill();
                        break;
                    }
                }
            }            
        }     
    }
}
