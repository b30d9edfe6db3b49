// Stand-in for the Windows assembly System.Printing: only the members that the print queue tool
// calls, working on the stand-in spooler's queues (../Spooler.cs). As the spooler does, it refuses
// to install a queue that exists, or one whose driver is not installed or whose port does not
// exist, and it fails to find or delete an unknown queue.
using System.Linq;

namespace System.Printing
{
    [Flags]
    public enum PrintQueueAttributes
    {
        None = 0
    }

    public class PrintDriver
    {
        internal PrintDriver(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class PrintQueue
    {
        internal PrintQueue(string name, string driverName)
        {
            Name = name;
            QueueDriver = new PrintDriver(driverName);
        }

        public string Name { get; private set; }

        public PrintDriver QueueDriver { get; private set; }
    }

    public class PrintServer
    {
        public static bool DeletePrintQueue(string printQueueName)
        {
            if (!Spooler.Remove("queues", printQueueName))
            {
                throw new InvalidOperationException("The printer name is invalid: " + printQueueName);
            }
            return true;
        }

        public PrintQueue GetPrintQueue(string printQueueName)
        {
            string[] queue = Spooler.Find("queues", printQueueName);
            if (queue == null)
            {
                throw new InvalidOperationException("The printer name is invalid: " + printQueueName);
            }
            return new PrintQueue(queue[0], queue[1]);
        }

        public void Commit()
        {
        }
    }

    public class LocalPrintServer : PrintServer
    {
        public PrintQueue InstallPrintQueue(string printQueueName, string driverName, string[] portNames, string printProcessorName,
            PrintQueueAttributes printQueueAttributes)
        {
            if (Spooler.Find("queues", printQueueName) != null)
            {
                throw new InvalidOperationException("The printer already exists: " + printQueueName);
            }
            if (Spooler.Find("drivers", driverName) == null)
            {
                throw new InvalidOperationException("The printer driver is unknown: " + driverName);
            }
            if (portNames.Any(port => Spooler.Find("ports", port) == null))
            {
                throw new InvalidOperationException("The specified port is unknown: " + string.Join(",", portNames));
            }
            Spooler.Put("queues", printQueueName, driverName, string.Join(",", portNames), printProcessorName);
            return new PrintQueue(printQueueName, driverName);
        }
    }
}
