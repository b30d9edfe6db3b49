// Stand-in for the Windows assembly System.Management.Automation (PowerShell run in process): only
// the members that the print queue tool calls, and of the commands only Set-Printer with Name and
// DriverName, which changes that queue's driver in the stand-in spooler (../Spooler.cs). An
// unknown queue, a driver that is not installed or any other command is an error.
using System.Collections;
using System.Collections.ObjectModel;

namespace System.Management.Automation
{
    public sealed class PowerShell
    {
        private readonly Hashtable parameters = new Hashtable(StringComparer.OrdinalIgnoreCase);
        private string command;

        private PowerShell()
        {
        }

        public bool HadErrors { get; private set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string cmdlet)
        {
            command = cmdlet;
            return this;
        }

        public PowerShell AddParameters(IDictionary parameters)
        {
            foreach (DictionaryEntry parameter in parameters)
            {
                this.parameters[parameter.Key] = parameter.Value;
            }
            return this;
        }

        public Collection<object> Invoke()
        {
            string[] queue = Spooler.Find("queues", parameters["Name"] as string);
            string driverName = parameters["DriverName"] as string;
            HadErrors = !"Set-Printer".Equals(command, StringComparison.OrdinalIgnoreCase) || queue == null
                || Spooler.Find("drivers", driverName) == null;
            if (!HadErrors)
            {
                queue[1] = driverName;
                Spooler.Put("queues", queue);
            }
            return new Collection<object>();
        }
    }
}
