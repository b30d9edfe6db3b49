// The WMI classes that the System.Management stand-in answers for, read from this machine:
// Win32_Process from /proc, Win32_UserAccount from /etc/passwd, Win32_ComputerSystem with the
// user of the lowest user session, and Win32_TCPIPPrinterPort and Win32_PrinterDriver from the
// stand-in spooler (../Spooler.cs). Accounts as in every stand-in: root is NT AUTHORITY\SYSTEM in
// session 0, any other account MACHINE\name in the session numbered by its uid.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    static class Providers
    {
        private static readonly string[] portProperties = { "Name", "HostAddress", "PortNumber", "Protocol", "SNMPCommunity", "SNMPEnabled" };

        internal static List<ManagementObject> Instances(string className)
        {
            switch (className.ToLower())
            {
                case "win32_process":
                    return Processes();
                case "win32_useraccount":
                    return Accounts().Select(account =>
                    {
                        ManagementObject user = new ManagementObject(className);
                        user["Name"] = account[0];
                        user["FullName"] = account[4].Split(',')[0];
                        // Every account gets the same fixed AccountType, SIDType, Status and
                        // LocalAccount, whereas Windows reports each account's own values.
                        user["AccountType"] = 512u;
                        user["SIDType"] = (byte)1;
                        user["Status"] = "OK";
                        user["Domain"] = Environment.MachineName;
                        user["LocalAccount"] = true;
                        return user;
                    }).ToList();
                case "win32_computersystem":
                    ManagementObject computer = new ManagementObject(className);
                    ManagementObject first = Processes().Where(p => (uint)p["SessionId"] != 0).OrderBy(p => (uint)p["SessionId"]).FirstOrDefault();
                    computer["UserName"] = first == null ? null : first.owner[1] + "\\" + first.owner[0];
                    return new List<ManagementObject> { computer };
                case "win32_tcpipprinterport":
                    return Spooler.Read("ports").Select(row =>
                    {
                        ManagementObject port = new ManagementObject(className);
                        for (int i = 0; i < portProperties.Length; i++)
                        {
                            port[portProperties[i]] = row[i];
                        }
                        return port;
                    }).ToList();
                default:
                    // An unknown class throws NotSupportedException here, where real WMI throws
                    // ManagementException.
                    throw new NotSupportedException("Invalid class " + className);
            }
        }

        internal static object Invoke(ManagementObject target, string methodName, object[] args)
        {
            switch ((target.className + "." + methodName).ToLower())
            {
                case "win32_process.getowner":
                    args[0] = target.owner[0];
                    args[1] = target.owner[1];
                    // GetOwner always succeeds in this stub, while on Windows it returns a nonzero
                    // code for processes whose owner cannot be read.
                    return 0u;
                case "win32_printerdriver.addprinterdriver":
                    ManagementBaseObject driverInfo = (ManagementBaseObject)((ManagementBaseObject)args[0])["DriverInfo"];
                    return AddPrinterDriver((string)driverInfo["Name"]);
                default:
                    throw new NotSupportedException("Invalid method " + methodName);
            }
        }

        internal static void Put(ManagementObject target)
        {
            CheckClass(target, "Win32_TCPIPPrinterPort");
            Spooler.Put("ports", portProperties.Select(p => Convert.ToString(target[p], CultureInfo.InvariantCulture)).ToArray());
        }

        internal static void Delete(ManagementObject target)
        {
            CheckClass(target, "Win32_TCPIPPrinterPort");
            Spooler.Remove("ports", (string)target["Name"]);
        }

        private static void CheckClass(ManagementObject target, string className)
        {
            if (!className.Equals(target.className, StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Invalid operation on " + target.className);
            }
        }

        /// <summary>Installs a driver from the driver store; returns a Win32 error number.</summary>
        private static uint AddPrinterDriver(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 87;
            }
            if (Spooler.Find("driverstore", name) == null)
            {
                return 1797;
            }
            try
            {
                Spooler.Put("drivers", name);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return 5;
            }
            return 0;
        }

        /// <summary>The fields of each /etc/passwd line: name, password, uid, gid, comment, home, shell.</summary>
        private static List<string[]> Accounts()
        {
            return File.ReadAllLines("/etc/passwd").Select(line => line.Split(':')).Where(fields => fields.Length >= 7).ToList();
        }

        private static List<ManagementObject> Processes()
        {
            Dictionary<string, string> userNames = new Dictionary<string, string>();
            foreach (string[] account in Accounts())
            {
                if (!userNames.ContainsKey(account[2]))
                {
                    userNames[account[2]] = account[0];
                }
            }
            List<ManagementObject> processes = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid))
                {
                    continue;
                }
                try
                {
                    string status = File.ReadAllText(dir + "/status");
                    string commandLine = File.ReadAllText(dir + "/cmdline").TrimEnd('\0').Replace('\0', ' ');
                    string uid = Regex.Match(status, @"Uid:\s+(\d+)").Groups[1].Value;
                    string user;
                    userNames.TryGetValue(uid, out user);
                    ManagementObject process = new ManagementObject("Win32_Process");
                    process["ProcessId"] = pid;
                    process["Name"] = Regex.Match(status, @"Name:\s+(.*)").Groups[1].Value;
                    process["CommandLine"] = commandLine == "" ? null : commandLine;
                    process["SessionId"] = uint.Parse(uid);
                    // A uid missing from /etc/passwd gives the numeric uid as the user name.
                    process.owner = uid == "0" ? new[] { "SYSTEM", "NT AUTHORITY" } : new[] { user ?? uid, Environment.MachineName };
                    processes.Add(process);
                }
                catch (IOException)
                {
                    // The process ended meanwhile.
                }
            }
            return processes;
        }
    }
}
