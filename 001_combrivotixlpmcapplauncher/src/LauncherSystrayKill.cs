/*
 * Finds every process whose command line contains the tray app name by querying WMI, prints each
 * one's command line and id, and kills it.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Management;

namespace com.brivotix.lpmc.app.launcher
{
    class LauncherSystrayKill : ILauncher
    {
       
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
                Console.WriteLine("processId = " + procId);
                // The WMI ProcessId is mapped back to a Process by scanning all processes. If that
                // process has already exited, nothing is killed.
                killProcessById(int.Parse(procId));
            }           
        }

        private void killProcessById(int processId)
        {
            Process[] allProcesses = Process.GetProcesses();
            foreach (Process process in allProcesses)
            {
                if (process.Id == processId)
                {
                    // An exception from Kill, for example when access is denied, is not caught
                    // here. It stops the loop and leaves the remaining tray processes running.
                    process.Kill();
                    break;
                }
            }            
        }     
    }
}
