using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>nobody, with a process named explorer, stands for a user at a desktop.</summary>
    public class DesktopUser : IDisposable
    {
        private readonly Process explorer;

        public DesktopUser()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.Copy("/bin/sleep", dir + "/explorer");
            explorer = Run.AsNobody(dir + "/explorer", "600");
            Run.WaitFor(() => File.ReadAllText("/proc/" + explorer.Id + "/cmdline").Contains("explorer"));
        }

        public void Dispose()
        {
            explorer.Kill();
        }
    }

    /// <summary>The modes that act in a user's session; daemon is an account with no process.</summary>
    public class SessionModeTests : LauncherTest, IClassFixture<DesktopUser>
    {
        private const string Tray = "nobody lpmc-systemtray-app.exe";

        private static Process StartTray(bool asNobody)
        {
            string tray = Run.Client + "jre/bin/lpmc-systemtray-app.exe";
            Process process = asNobody ? Run.AsNobody(tray) : Run.Start(tray, new string[0]);
            Run.WaitFor(() => Run.Trays().Contains(process.Id));
            return process;
        }

        [Fact]
        public void UiStartsTheInterfaceAsTheUserWithProxyAndArguments()
        {
            Environment.SetEnvironmentVariable("PROXY_HOST", "proxy.example");
            Environment.SetEnvironmentVariable("PROXY_PORT", "3128");
            Run.Launcher("ui", "nobody", "--page", "a\"b", @"C:\dir\");
            Assert.Matches(@"^nobody lpmc-universal-ui.exe \[-Dhttps.proxyHost=proxy.example\] \[-Dhttps.proxyPort=3128\] \[-jar\] \[.*lpmc-universal-ui-1\.0\.0\.jar\] \[--page\] \[a""b\] \[C:\\dir\\\]$",
                Run.LogLine("nobody"));
        }

        [Fact]
        public void UiReportsAUserWithNoProcess()
        {
            Assert.Equal("LPMCUI::FailedToLaunch::daemon::x", Run.Launcher("ui", "daemon", "x").Error.Trim());
        }

        [Fact]
        public void SystemTrayEndsRunningTraysAndStartsOneAsTheUser()
        {
            Process old = StartTray(false);
            Assert.EndsWith("::exit::", Run.Launcher("systemtray", "nobody").Output.Trim());
            Assert.NotNull(Run.LogLine(Tray));
            Assert.NotEqual(old.Id, Assert.Single(Run.Trays()));
        }

        [Fact]
        public void SystemTrayMonitorStartsOneTrayForAUserAtADesktop()
        {
            Run.Launcher("systemtraymonitor", "x");
            Assert.NotNull(Run.LogLine(Tray));
            Run.Launcher("systemtraymonitor", "x");
            Assert.Single(Run.Trays());
        }

        [Fact]
        public void SystemTrayRestartReplacesTheTrayAsItsOwner()
        {
            Process old = StartTray(true);
            Run.LogLine(Tray);
            File.WriteAllText(Run.Log, "");
            Run.Launcher("systemtrayrestart", "x");
            Assert.NotNull(Run.LogLine(Tray));
            Assert.NotEqual(old.Id, Assert.Single(Run.Trays()));
        }

        [Fact]
        public void SystrayKillEndsEveryTray()
        {
            StartTray(false);
            StartTray(true);
            Run.Launcher("systraykill", "x");
            Assert.True(Run.WaitFor(() => Run.Trays().Length == 0));
        }

        [Fact]
        public void ValidateUserNamesOnlyAUserWithAProcess()
        {
            Assert.Equal("User nobody is Valid", Run.Launcher("validateuser", "nobody").Output.Trim());
            Assert.Equal("", Run.Launcher("validateuser", "daemon").Output);
        }

        [Fact]
        public void ProxyAgentStartsJavaAsTheUser()
        {
            Environment.SetEnvironmentVariable("JAVA_PATH", Run.Client + "jre/bin/java.exe");
            Environment.SetEnvironmentVariable("PROXY_AGENT_PATH", "/opt/proxy-agent.jar");
            Run.Launcher("proxyagent", "nobody");
            Assert.Equal("nobody java.exe [-jar] [/opt/proxy-agent.jar]", Run.LogLine("nobody"));
            Assert.Equal("LPMCProxyAgent::FailedToLaunch::daemon", Run.Launcher("proxyagent", "daemon").Error.Trim());
        }
    }
}
