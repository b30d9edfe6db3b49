/*
 * Command-line entry point that reads an operation switch followed by positional values and routes
 * them to the port, queue, driver and default-printer helpers. Arguments are consumed in order
 * from a queue, so each branch dequeues exactly the values it expects. Queue creation always
 * registers the port before installing the queue on it. Only the port-deletion branch calls
 * Environment.Exit to report failure.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace PrintQueueManager
{
    class Program
    {
        /// <summary>
        /// Neither helper class has fields, so one shared instance of each serves every branch.
        /// </summary>
        static readonly PrintQueueCreator printQueueCreator = new PrintQueueCreator();
        static readonly LoopbackPortManager loopbackPortManager = new LoopbackPortManager();

        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Queue<string> inputArgs = new Queue<string>(args);

                string operation = inputArgs.Dequeue();
                // ToLower makes the switch match regardless of case, so -Create-Print-Queue also
                // works.
                if (operation.ToLower().Equals("-create-print-queue"))
                {
                    // Expects four values in this order: driver, port name, port number, queue
                    // name, e.g. "-create-print-queue DrvX LOOP1 9100 Queue1". Queue.Dequeue
                    // throws InvalidOperationException if any of them is missing.
                    string driverName = inputArgs.Dequeue();

                    string portName = inputArgs.Dequeue();
                    string port = inputArgs.Dequeue();
                    string printQueueName = inputArgs.Dequeue();
                    Console.WriteLine("driverName:" + driverName);
                    Console.WriteLine("portName:" + portName);
                    Console.WriteLine("port:" + port);
                    Console.WriteLine("printQueueName:" + printQueueName);
                    Console.WriteLine("Creating PrintQueue");
                    // The port comes first because the queue install binds to it by name; the
                    // queue step runs whatever this call returns.
                    loopbackPortManager.CreateLoopbackPort(portName, port);
                    // An empty driver name creates only the port and no queue.
                    if (driverName != "")
                    {
                        printQueueCreator.CreatePrintQueue(portName, printQueueName, driverName);
                    }
                }
                else if (operation.ToLower().Equals("-delete-print-queue"))
                {
                    Console.WriteLine("Deleting PrintQueue");
                    // The remaining branches each take one value and print a notice instead of
                    // failing when that value is absent.
                    if (inputArgs.Count > 0)
                    {
                        string printQueueName = inputArgs.Dequeue();
                        Console.WriteLine("printQueueName:" + printQueueName);
                        printQueueCreator.DeletePrintQueue(printQueueName);
                    }
                    else
                    {
                        Console.WriteLine("No PrintQueue name provided");
                    }
                }
                else if (operation.ToLower().Equals("-delete-port"))
                {
                    Console.WriteLine("Deleting ports");
                    if (inputArgs.Count > 0)
                    {
                        string portName = inputArgs.Dequeue();
                        Console.WriteLine("PortName:" + portName);
                        // A false result ends the process with exit code -1; success falls through
                        // to a normal exit.
                        if (!loopbackPortManager.DeleteLoopbackPort(portName))
                            Environment.Exit(-1);
                    }
                    else
                    {
                        Console.WriteLine("No Port name provided");
                    }
                }
                else if (operation.ToLower().Equals("-set-default-print-queue"))
                {
                    Console.WriteLine("Set default PrintQueue");
                    if (inputArgs.Count > 0)
                    {
                        string printQueueName = inputArgs.Dequeue();
                        Console.WriteLine("printQueueName:" + printQueueName);
                        // Created here on demand because it holds no state and only this branch
                        // uses it.
                        PrintQueueManager printQueueManager = new PrintQueueManager();
                        printQueueManager.SetDefaultPrintQueue(printQueueName);
                    }
                    else
                    {
                        Console.WriteLine("No PrintQueue name provided");
                    }
                }
                else if (operation.ToLower().Equals("-add-driver-to-server"))
                {
                    Console.WriteLine("Add driver to server");
                    if (inputArgs.Count > 0)
                    {
                        string printDriverName = inputArgs.Dequeue();
                        Console.WriteLine("printDriverName:" + printDriverName);
                        printQueueCreator.AddDriverToServer(printDriverName);
                    }
                    else
                    {
                        Console.WriteLine("No printDriverName provided");
                    }
                }
                else
                {
                    Console.WriteLine("Invalid command");
                }
            }
            else
            {
                // Reached only when no arguments are given; nothing else runs.
                Console.WriteLine("Requires only one argument for Print Drivername");
            }
        }
    }
}
