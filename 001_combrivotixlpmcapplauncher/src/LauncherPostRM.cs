/*
 * Runs the service jar in uninstall mode with the bundled Java runtime and waits for it to exit.
 * It then recursively deletes every folder directly under ProgramData whose name starts with the
 * pattern given in removePrintQFolders.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.DirectoryServices;
using static System.Net.WebRequestMethods;
using Microsoft.Win32;
using System.Security.Cryptography;


namespace com.brivotix.lpmc.app.launcher
{
    class LauncherPostRM : ILauncher
    {

        public LauncherPostRM()
        {

        }

        public void launch(string username, string appArgs)
        {
            Console.WriteLine("Performing LPMC post uninstall please do not close.");

            //launch bundled jre java
            Environment.SetEnvironmentVariable("JAVA_HOME", PathUtil.getJrePath());
            Process process = new Process();
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = PathUtil.getJavaPath();
            startInfo.Arguments = " -DLOG_DIR=\"" + PathUtil.getLpmcLogDirectory() 
                + "\" " + getLaunchParams() +
                " -jar \"" + getLPMCJarFile() + "\"";
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            process.StartInfo = startInfo;
            process.Start();
            // Waiting ensures the Java uninstall step has finished before its folders are deleted
            // below.
            process.WaitForExit();
            process.Dispose();

            //post deinstallation, remove brivotix folders from ProgramData.

            removePrintQFolders();
        }

        /// <summary>
        /// Uses the Windows root certificate store as the Java trust store; -Duninstall=true
        /// selects the uninstall run.
        /// </summary>
        public string getLaunchParams()
        {
            return "-Djavax.net.ssl.trustStoreType=WINDOWS-ROOT" +                          
                   " -Djavax.net.ssl.trustStore=NONE" +                        
                   " -Dlpmc.keystore.alias=lpmc_self_signed_cert" +
                   " -Dlpmc.client=lpmc-client" +
                   " -Duninstall=true";

        }

        public string getLPMCJarFile()
        {
            // Takes the first jar whose name matches the versioned pattern. If no file matches,
            // indexing [0] throws and launch stops before Java starts.
            return Directory.GetFiles(PathUtil.getBinaryPath() + "lpmc-universal-service\\lib\\", "lpmc-universal-service-*" + ".jar")[0];

        }
        public void removePrintQFolders()
        {
            string programdatapath = Environment.GetEnvironmentVariable("ProgramData");
            // Searches only the top level of ProgramData; the wildcard matches any folder name
            // beginning with the given prefix.
            string[] dirs = Directory.GetDirectories(programdatapath, "Brivotix*");

            foreach (string dir in dirs)
            {
                // Recursive delete. An error, such as a file still in use, propagates and leaves
                // the remaining folders in place.
                Directory.Delete(dir, true);
            }
        }
    }
}
