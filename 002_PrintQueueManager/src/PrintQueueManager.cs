/*
 * Sets the current user's default printer by name through the Winspool SetDefaultPrinter call,
 * then prints and returns whether it succeeded.
 */
using System;
using System.Runtime.InteropServices;

namespace PrintQueueManager
{
    class PrintQueueManager
    {
        [DllImport("Winspool.drv")]
        private static extern bool SetDefaultPrinter(String printerName);

        public bool SetDefaultPrintQueue(string printQueueName)
        {
            bool status = SetDefaultPrinter(printQueueName);
            Console.WriteLine("Setting as Default Print Queue: " + printQueueName + " : " + status);
            return status;
        }
    }
}
