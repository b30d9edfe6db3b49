using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Each test has a spooler of its own, whose driver store holds two drivers.</summary>
    public class PrintQueueManagerTests
    {
        private const string Text = "Generic / Text Only";
        private const string PostScript = "Microsoft PS Class Driver";
        private readonly string spooler = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public PrintQueueManagerTests()
        {
            Environment.SetEnvironmentVariable("SPOOLER_DIR", spooler);
            Table("driverstore", Text, PostScript);
        }

        private void Table(string name, params string[] rows)
        {
            Directory.CreateDirectory(spooler);
            File.WriteAllLines(Path.Combine(spooler, name), rows);
        }

        private string[] Table(string name)
        {
            string path = Path.Combine(spooler, name);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        [Fact]
        public void EachMisuseHasItsOwnLine()
        {
            Assert.Equal("Requires only one argument for Print Drivername", Run.Tool().Output.Trim());
            Assert.Equal("Invalid command", Run.Tool("-bogus").Output.Trim());
            Assert.EndsWith("No PrintQueue name provided", Run.Tool("-delete-print-queue").Output.Trim());
        }

        [Fact]
        public void CreatePrintQueueMakesThePortAndQueueThenChangesTheDriver()
        {
            Table("drivers", Text, PostScript);
            Run.Tool("-create-print-queue", Text, "LPMC_9100", "9100", "LPMC");
            Assert.Equal(new[] { "LPMC_9100\t127.0.0.1\t9100\t1\tpublic\tFalse" }, Table("ports"));
            Assert.Equal(new[] { "LPMC\t" + Text + "\tLPMC_9100\tWinPrint" }, Table("queues"));

            Assert.Contains("LPMC updated with Driver " + PostScript, Run.Tool("-create-print-queue", PostScript, "LPMC_9100", "9100", "LPMC").Output);
            Assert.Equal(new[] { "LPMC\t" + PostScript + "\tLPMC_9100\tWinPrint" }, Table("queues"));
        }

        [Fact]
        public void CreatePrintQueueWithADriverNotInstalledReportsTheErrorAndEnds()
        {
            Run.Result result = Run.Tool("-create-print-queue", Text, "LPMC_9100", "9100", "LPMC");
            Assert.Equal(0, result.ExitCode);
            Assert.Empty(result.Error);
            Assert.Empty(Table("queues"));
        }

        [Fact]
        public void CreatePrintQueueWithNoDriverMakesOnlyThePort()
        {
            Run.Tool("-create-print-queue", "", "LPMC_9200", "9200", "LPMC");
            Assert.Equal(new[] { "LPMC_9200\t127.0.0.1\t9200\t1\tpublic\tFalse" }, Table("ports"));
            Assert.Empty(Table("queues"));
        }

        [Fact]
        public void AddDriverToServerInstallsADriverFromTheStore()
        {
            Assert.EndsWith("Successfully connected printer.", Run.Tool("-add-driver-to-server", Text).Output.Trim());
            Assert.Equal(new[] { Text }, Table("drivers"));
            Assert.EndsWith("The printer driver is unknown", Run.Tool("-add-driver-to-server", "No Such Driver").Output.Trim());
        }

        [Fact]
        public void SetDefaultPrintQueueMakesAnExistingQueueTheDefault()
        {
            Table("queues", "LPMC\t" + Text + "\tLPMC_9100\tWinPrint");
            Assert.EndsWith("LPMC : True", Run.Tool("-set-default-print-queue", "LPMC").Output.Trim());
            Assert.Equal(new[] { "LPMC" }, Table("default"));
            Assert.EndsWith("Other : False", Run.Tool("-set-default-print-queue", "Other").Output.Trim());
        }

        [Fact]
        public void DeletePrintQueueRemovesTheQueue()
        {
            Table("queues", "LPMC\t" + Text + "\tLPMC_9100\tWinPrint", "Other\t" + Text + "\tLPMC_9100\tWinPrint");
            Run.Tool("-delete-print-queue", "LPMC");
            Assert.Equal(new[] { "Other\t" + Text + "\tLPMC_9100\tWinPrint" }, Table("queues"));
        }

        [Fact]
        public void DeletePortRemovesThePort()
        {
            Table("ports", "LPMC_9100\t127.0.0.1\t9100\t1\tpublic\tFalse");
            Assert.Equal(0, Run.Tool("-delete-port", "LPMC_9100").ExitCode);
            Assert.Empty(Table("ports"));
        }
    }
}
