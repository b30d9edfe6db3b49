/*
 * Runs a named PowerShell script as a hidden child process and ends the host with the script's
 * exit code when that code is nonzero. The constructor keeps the program's arguments, and launch
 * reads from them only for two script names, passing those values on as quoted script parameters.
 */
using System;
using System.Diagnostics;

namespace com.brivotix.lpmc.app.launcher
{
    class ScriptLauncher : ILauncher
    {
        /// <summary>
        /// Only indexes 2 and 3 are read, and only when the array holds exactly three or four
        /// items.
        /// </summary>
        private readonly string[] args;
        public ScriptLauncher(string[] args)
        {
            this.args = args;
        }

        /// <summary>
        /// username is not used here.
        /// </summary>
        public void launch(string username, string scriptname)
        {
            Console.WriteLine("Launching script: " + scriptname);
            string additionalArgument = "";
            // The match ignores case. Other script names, or these names with any argument count
            // besides 3 or 4, get an empty additionalArgument.
            if (("copy_external_config".Equals(scriptname, StringComparison.OrdinalIgnoreCase)) || 
                ("post_lpmc_msi_install".Equals(scriptname, StringComparison.OrdinalIgnoreCase)))
            {
                char[] charsToTrim = { '\\' };
                if (args.Length == 3)
                {
                    // Quotes are stripped and trailing backslashes trimmed so the path never ends
                    // in \", which Windows argument parsing reads as an escaped quote. For
                    // example, C:\cfg\ becomes "C:\cfg". Leading backslashes, as in \\server\share,
                    // stay.
                    additionalArgument = "\"" + args[2].Replace("\"", "").TrimEnd(charsToTrim) + "\"";
                }
                else if (args.Length == 4)
                {
                    // Both values get the same cleanup and are joined by a space, so C:\a\ and
                    // D:\b become "C:\a" "D:\b".
                    additionalArgument = "\"" + args[2].Replace("\"", "").TrimEnd(charsToTrim) + "\" \"" + args[3].Replace("\"", "").TrimEnd(charsToTrim) + "\"";
                }
            }
            Console.WriteLine("additionalArgument: " + additionalArgument);

            // The suffix is added only after the name checks, so those checks compare the bare
            // name.
            scriptname += ".ps1";
            // Quotes are removed from the script name so it cannot close the -File quote early.
            // Output redirection requires UseShellExecute to be false.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + scriptname.Replace("\"", "") + "\" " + additionalArgument,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Console.WriteLine("Arguments: " + processStartInfo.Arguments);
            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    // The script's output is read, and dropped, so that a full pipe never holds
                    // the script up.
                    process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        Console.WriteLine(scriptname + " executed successfully.");
                    }
                    else
                    {
                        Console.WriteLine(scriptname + " failed to execute.");
                        // The script's own nonzero code becomes the host's exit code.
                        Environment.Exit(process.ExitCode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from starting or reading the process ends the host with code 1.
                Console.WriteLine("Failed to start PowerShell process. It might be blocked on this system.");
                Console.WriteLine("Error: " + ex.Message);
                Environment.Exit(1);
            }
        }
    }
}
