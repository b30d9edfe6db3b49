/*
 * Starts the bundled Java runtime to run the install agent jar, with no console window and a log
 * directory passed as a system property. It returns as soon as the process starts, without waiting
 * for it to finish.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices;
using static System.Net.WebRequestMethods;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management;

namespace com.brivotix.lpmc.app.launcher
{
    class LauncherInstallAgent : ILauncher
    {

        public LauncherInstallAgent()
        {

        }

        public void launch(string username, string appArgs)
        {
            Console.WriteLine("jrepath:" + PathUtil.getInstallAgentJrePath());

            Console.WriteLine("javapath:" + PathUtil.getInstallAgentJavaPath());

            //launch bundled jre java
            Environment.SetEnvironmentVariable("JAVA_HOME", PathUtil.getInstallAgentJrePath());
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = PathUtil.getInstallAgentJavaPath();
            // Example result: -DLOG_DIR="C:\logs" -jar "C:\app\agent.jar". Both paths are quoted
            // so that spaces in them survive.
            startInfo.Arguments = @" -DLOG_DIR=""" + PathUtil.getLpmcLogDirectory() + @""" -jar """ + PathUtil.getInstallAgentJarPath() + @"""";
            Console.WriteLine("startInfo.Arguments:" + startInfo.Arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            process.StartInfo = startInfo;
            process.Start();          
            // Dispose releases only the handle held here; the Java process keeps running.
            process.Dispose();
        }     
    }
}
