using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The modes that start their programs themselves.</summary>
    public class LauncherTests : LauncherTest
    {
        private readonly string user = Environment.UserName;

        [Fact]
        public void FewerThanTwoArgumentsAreRefused()
        {
            Assert.Equal("Too few arguments.", Run.Launcher("ui").Output.Trim());
        }

        [Fact]
        public void InstallAgentStartsTheAgentsJar()
        {
            Run.Launcher("installagent", "alice");
            Assert.Matches(@" \[-DLOG_DIR=.*LPMC\\Logs\] \[-jar\] \[.*UpdateService\\.*lpmc-install-agent-1\.0\.0\.jar\]$", Run.LogLine(user + " lpmc-install-agent.exe"));
        }

        [Fact]
        public void PostRmUninstallsThenRemovesTheBrivotixFolders()
        {
            string programData = Environment.GetEnvironmentVariable("ProgramData");
            Directory.CreateDirectory(programData + "/BrivotixTest");
            Run.Launcher("postrm", "alice");
            Assert.Matches(@" \[-Duninstall=true\] \[-jar\] \[.*lpmc-universal-service-1\.0\.0\.jar\]$", Run.LogLine(user + " java.exe"));
            Assert.Empty(Directory.GetDirectories(programData, "Brivotix*"));
            Assert.True(Directory.Exists(programData + "/LPMC"));
        }

        [Fact]
        public void SystemTrayNonSudoStartsTheTrayAsTheCaller()
        {
            Run.Launcher("systemtraynonsudo", "alice");
            Assert.Matches(@" \[-DLOG_DIR=.*\] \[-jar\] \[.*lpmc-systemtray-app-1\.0\.0\.jar\]$", Run.LogLine(user + " lpmc-systemtray-app.exe"));
            Assert.Single(Run.Trays());
        }

        private static Run.Result Script(string mode, string body, params string[] paths)
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            File.WriteAllText(Path.Combine(dir, mode + ".ps1"), body);
            return Run.Mono("001_combrivotixlpmcapplauncher/bin/Debug/net48/combrivotixlpmcapplauncher.exe", new[] { mode, "alice" }.Concat(paths).ToArray(), dir);
        }

        private const string LogArguments = "Add-Content $env:LPMC_STUB_LOG ($MyInvocation.MyCommand.Name + -join ($args | ForEach-Object { \" [$_]\" }))";

        [Fact]
        public void CopyExternalConfigGetsItsPathWithoutTheTrailingBackslash()
        {
            Assert.Equal(0, Script("copy_external_config", LogArguments, @"\cfg\").ExitCode);
            Assert.Equal(@"copy_external_config.ps1 [\cfg]", Run.LogLine("copy_external_config"));
        }

        [Fact]
        public void PostMsiInstallGetsBothPaths()
        {
            Script("post_lpmc_msi_install", LogArguments, @"C:\from\", @"C:\to dir\");
            Assert.Equal(@"post_lpmc_msi_install.ps1 [C:\from] [C:\to dir]", Run.LogLine("post_lpmc_msi_install"));
        }

        [Fact]
        public void AFailingScriptsExitCodeIsTheLaunchers()
        {
            Assert.Equal(3, Script("failing_step", "exit 3").ExitCode);
        }

        [Fact]
        public void AScriptsLongOutputDoesNotHoldItUp()
        {
            Assert.Equal(0, Script("long_output", "'x' * 100000").ExitCode);
        }
    }
}
