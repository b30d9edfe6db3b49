/*
 * Turns a mode word into a ProcessLauncher that pairs the matching ILauncher with the argument
 * string that launch will hand it; the caller then supplies the user name through launch. The ui
 * mode builds its proxy settings from four environment variables and forwards the arguments after
 * the first two. Every other named mode forwards an empty string, and an unknown mode becomes a
 * ScriptLauncher built from the whole argument array.
 */
namespace com.brivotix.lpmc.app.launcher
{
    using System;
    using System.Linq;

    public class LauncherFactory
    {
        /// <summary>
        /// Chooses the launcher for a mode, compared case-insensitively; any mode that is not
        /// named here is the name of a PowerShell script.
        /// </summary>
        public static ProcessLauncher createLauncher(string mode, string username, string[] args)
        {
            // A null mode throws here before any case is tried; "UI" or "SystemTray" reach their
            // cases just as the lower-case words do.
            switch (mode.ToLower())
            {
                case "ui":
                    // Variables that are not set come back as null and stay null in the ProxyInfo.
                    ProxyInfo proxyInfo = new ProxyInfo
                    {
                        proxyHost = Environment.GetEnvironmentVariable("PROXY_HOST"),
                        proxyPort = Environment.GetEnvironmentVariable("PROXY_PORT"),
                        proxyUser = Environment.GetEnvironmentVariable("PROXY_USER"),
                        proxyPassword = Environment.GetEnvironmentVariable("PROXY_PASSWORD")
                    };
                    // Skip(2) drops the first two entries, so args {a, b, c, d} gives "c d", and
                    // two or fewer entries give "".
                    return new ProcessLauncher(new UILauncherUniversal(proxyInfo), string.Join(" ", args.Skip(2)));
                case "systemtray":
                    return new ProcessLauncher(new LauncherSystemTray(false), "");
                case "systemtraynonsudo":
                    return new ProcessLauncher(new LauncherSystemTray(true), "");
                case "systemtraymonitor":
                    return new ProcessLauncher(new LauncherSystemTrayMonitor(), "");
                case "systemtrayrestart":
                    return new ProcessLauncher(new LauncherSystemTrayRestart(), "");
                case "systraykill":
                    return new ProcessLauncher(new LauncherSystrayKill(), "");
                case "validateuser":
                    return new ProcessLauncher(new LauncherValidateUser(), "");
                case "proxyagent":
                    return new ProcessLauncher(new LauncherProxyAgent(), "");
                case "installagent":
                    return new ProcessLauncher(new LauncherInstallAgent(), "");
                case "postrm":
                    return new ProcessLauncher(new LauncherPostRM(), "");
                default:
                    // The mode keeps its original case here, because ToLower was applied only to
                    // the value switched on.
                    return new ProcessLauncher(new ScriptLauncher(args), mode);
            }
        }
    }
}
