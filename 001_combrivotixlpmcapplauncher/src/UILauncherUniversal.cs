namespace com.brivotix.lpmc.app.launcher
{
    using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Starts the bundled Java desktop interface inside the session of a process owned by the given
    /// user, passing proxy settings as Java system properties.
    /// </summary>
    public class UILauncherUniversal : ILauncher
    {
        private readonly ProxyInfo proxyInfo;

        public UILauncherUniversal(ProxyInfo proxyInfo)
        {
            this.proxyInfo = proxyInfo;
        }

        public void launch(string username, string appArgs)
        {
            var processes = ProcessManager.GetProcessNotSystemOwned(ProcessManager.GetRunningProcessOnUserSessions());
            System.Collections.Generic.List<string> remoteUsers = new System.Collections.Generic.List<string>();
            RemoteUserEnumerator.ListUsers(Environment.MachineName, ref remoteUsers);
            bool launched = false;

            foreach (var process in processes)
            {
                if (ProcessManager.StripDomainFromUsername(ProcessManager.GetProcessUser(process))
                        .Equals(username,StringComparison.OrdinalIgnoreCase))
                {
                    // Tries each matching process in turn; a failed launch falls through to the
                    // next process of the same user.
                    launched = launchAsUser(process, appArgs);
                    if (launched)
                    {
                        break;
                    }
                }
            }

            // The "LPMCUI::FailedToLaunch::user::args" line on standard error is how a caller
            // learns no launch succeeded, including when the user has no processes.
            if (!launched)
            {
                String stdErrMessage = String.Format("LPMCUI::FailedToLaunch::{0}::{1}", username, appArgs);
                Console.Error.WriteLine(stdErrMessage);
            }
        }

        private bool launchAsUser(Process process, String appArgs)
        {
            ProcessAsUser pu = new ProcessAsUser();
            return pu.Launch(getCommandAndArgsQuoted(appArgs), process.Id, true);
        }
        public string getCommandAndArgsQuoted(string appArgs)
        {
            // Create full command with quoted params 
            return "\"" + PathUtil.getUniversalUiJavaPath() + "\" " + getProxyArgs() + " -jar \"" + PathUtil.getUniversalUiJarPath() + "\" " + getQuotedArgs( appArgs);
        }

        private string getQuotedArgs(string appArgs)
        {
            string quotedArgs = "";
            // Splits on single spaces only, so two spaces in a row yield an empty argument, passed
            // as "".
            string[] argsArray = appArgs.Split(' ');

            foreach (String arg in argsArray)
            {
                // Backslashes before a quote are doubled and the quote escaped, so a"b becomes
                // a\"b and a\"b becomes a\\\"b.
                string escapedArg = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
                // Trailing backslashes are doubled so they do not escape the closing quote that
                // follows.
                escapedArg = Regex.Replace(escapedArg, @"(\\+)$", @"$1$1");
                quotedArgs += "\"" + escapedArg + "\" ";
            }

            return quotedArgs;
        }

        /// <summary>
        /// Each property is added only when its value is not null; values are neither quoted nor
        /// escaped, so one with a space splits into two arguments.
        /// </summary>
        public string getProxyArgs()
        {
            string proxySetting = "";

            if (proxyInfo.proxyHost != null)
            {
                proxySetting = "-Dhttps.proxyHost=" + proxyInfo.proxyHost;
            }

            if (proxyInfo.proxyPort != null)
            {
                proxySetting = proxySetting + " -Dhttps.proxyPort=" + proxyInfo.proxyPort;
            }

            if (proxyInfo.proxyUser != null)
            {
                proxySetting = proxySetting + " -Dhttps.proxyUser=" + proxyInfo.proxyUser;
            }

            if (proxyInfo.proxyPassword != null)
            {
                proxySetting = proxySetting + " -Dhttps.proxyPassword=" + proxyInfo.proxyPassword;
            }

            return proxySetting;
        }
    }
}
