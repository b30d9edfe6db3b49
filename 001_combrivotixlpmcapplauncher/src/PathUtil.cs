namespace com.brivotix.lpmc.app.launcher
{
    using System;
    using System.IO;

    public class PathUtil
    {
        /// <summary>
        /// Builds the path from the ProgramFiles variable; if it is unset the result starts with a
        /// backslash. The trailing backslash lets callers append file names directly.
        /// </summary>
        public static string getBinaryPath()
        {
            string basePath = Environment.GetEnvironmentVariable("ProgramFiles");
            string installPath = basePath + "\\Brivotix\\Print Management Client\\";

            return installPath;
        }

        public static string getUniversalUiJarPath()
        {
            // Takes the first file that fits the wildcard; with several versions present the pick
            // depends on directory order, and with none, indexing throws.
            string jarPath = Directory.GetFiles(getBinaryPath(), "lpmc-universal-ui-*.jar")[0];
            return jarPath;
        }

        public static string getSystemtrayJarPath()
        {
            string jarPath = Directory.GetFiles(getBinaryPath(), "lpmc-systemtray-app-*.jar")[0];
            return jarPath;
        }

        public static string getInstallAgentJarPath()
        {
            string jarPath = Directory.GetFiles(getInstallAgentLocation(), "lpmc-install-agent-*.jar")[0];
            return jarPath;
        }

        public static string getJavaPath()
        {
            // Each Java path joins the install path with "jre\bin\" and an executable name, such
            // as "...\Print Management Client\jre\bin\java.exe".
            return getBinaryPath() + "jre\\bin\\" + "java.exe";
        }

        public static string getSystemTrayJavaPath()
        {
            return getBinaryPath() + "jre\\bin\\" + "lpmc-systemtray-app.exe";
        }

        public static string getUniversalUiJavaPath()
        {
            return getBinaryPath() + "jre\\bin\\" + "lpmc-universal-ui.exe";
        }

        public static string getJrePath()
        {
            return getBinaryPath() + "jre";
        }

        public static string getInstallAgentLocation()
        {
            string programData = Environment.GetEnvironmentVariable("ProgramData");
            // An unset ProgramData leaves a path that starts at the root of the current drive,
            // "\LPMC\UpdateService\".
            if (string.IsNullOrEmpty(programData))
            {
                programData = "";
            }
            string installPath = programData + "\\LPMC\\UpdateService\\";
            return installPath;
        }

        public static string getInstallAgentJrePath()
        {
            return getInstallAgentLocation() + "jre";
        }

        public static string getInstallAgentJavaPath()
        {
            return getInstallAgentLocation() + "jre\\bin\\" + "lpmc-install-agent.exe";
        }

        public static string getLpmcLogDirectory()
        {
            // Unlike the install agent path, an unset ProgramData is not checked here and gives
            // "\LPMC\Logs".
            string logsPath = Environment.GetEnvironmentVariable("ProgramData") + "\\"
                          + "LPMC\\Logs";

            return logsPath;
        }
    }
}
