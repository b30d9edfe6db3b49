/*
 * Installs, deletes and retargets Windows print queues and adds printer drivers, using
 * System.Printing, WMI and a PowerShell cmdlet. CreatePrintQueue first tries a fresh install on
 * the given port. If that throws, it looks the queue up by name and passes it to UpdatePrintDriver
 * to switch the driver. AddDriverToServer calls WMI's AddPrinterDriver and prints a message for
 * the return codes it recognises. Errors are printed to the console instead of being rethrown.
 */
using System;
using System.Printing;

using System.Management;
using System.Management.Automation;
using System.Collections;
using System.Collections.Generic;

namespace PrintQueueManager
{
    class PrintQueueCreator
    {
        public void CreatePrintQueue(string portName, string printerQueueName, string printerDriverName)
        {

            

            // The server object is created outside the try so the catch block can reuse it for the
            // lookup fallback.
            LocalPrintServer printServer = new LocalPrintServer();
            try
            {
                PrintQueueAttributes myPrinterAttributes = PrintQueueAttributes.None;

                // InstallPrintQueue takes an array of port names, and here the queue is bound to
                // the single port passed in, which Program registers just before this call.
                string[] myPortName = new string[1];
                myPortName[0] = portName;

                // WinPrint names the print processor, and no queue attributes are set.
                printServer.InstallPrintQueue(printerQueueName, printerDriverName, myPortName, "WinPrint", myPrinterAttributes);
     
                printServer.Commit();
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("PrintQueueCreator : CreatePrintQueue Error: " + ex.Message);
                Console.Out.WriteLine("PrintQueueCreator : CreatePrintQueue StackTrace: " + ex.StackTrace);
                // Any failure to install is treated as "queue already exists", so the fallback
                // looks the queue up by name; if it truly does not exist, that error is reported
                // the same way.
                try
                {
                    PrintQueue printQueue = printServer.GetPrintQueue(printerQueueName);
                    UpdatePrintDriver(printQueue, printerDriverName);
                    Console.Out.WriteLine("{0} updated with Driver {1}", printQueue.Name, printerDriverName);
                }
                catch (Exception updateEx)
                {
                    Console.Out.WriteLine("PrintQueueCreator : CreatePrintQueue Error: " + updateEx.Message);
                }
            }
        }

        public bool DeletePrintQueue(string printQueueName)
        {
            bool status = false;
            try
            {
                Console.Out.WriteLine("PrintQueueCreator : Deleting PrintQueueName: " + printQueueName);
                // The static call returns true on success; if it throws, status keeps its initial
                // false, so callers see one failure signal either way.
                status = PrintServer.DeletePrintQueue(printQueueName);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("PrintQueueCreator : DeletePrintQueue Error: " + ex.Message);
                Console.Out.WriteLine("PrintQueueCreator : DeletePrintQueue StackTrace: " + ex.StackTrace);
            }
            return status;
        }


        public void AddDriverToServer(string driverName)
        {
            try
            {
                using (ManagementClass mc = new ManagementClass(new ManagementPath("Win32_PrinterDriver")))
                using (ManagementBaseObject inParamsAddDriver = mc.GetMethodParameters("AddPrinterDriver"))
                {
                    // AddPrinterDriver takes its DriverInfo as a Win32_PrinterDriver instance;
                    // only Name is filled in, and that instance is the method's single input.
                    ManagementObject d = new ManagementClass(new ManagementPath("Win32_PrinterDriver")).CreateInstance();
                    d["Name"] = driverName;
                    inParamsAddDriver["DriverInfo"] = d;

                    using (ManagementBaseObject res = mc.InvokeMethod("AddPrinterDriver", inParamsAddDriver, null))
                    {
                        // returnValue comes back boxed and is unboxed to uint; a code not listed
                        // below, such as 2, leaves the switch without printing anything.
                        switch ((uint)(res.Properties["returnValue"].Value))
                        {
                            case 0:
                                {
                                    Console.Out.WriteLine("Successfully connected printer.");
                                    break;
                                }

                            case 5:
                                {
                                    Console.Out.WriteLine("Access Denied.");
                                    break;
                                }

                            case 87:
                                {
                                    Console.Out.WriteLine("The parameter is incorrect");
                                    break;
                                }

                            case 1797:
                                {
                                    Console.Out.WriteLine("The printer driver is unknown");
                                    break;
                                }
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("PrintQueueCreator Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns PowerShell's HadErrors, so true here means Set-Printer failed, which is the
        /// reverse of the other bool methods. When the queue already uses newDriverName, no command
        /// runs and the result is false.
        /// </summary>
        public bool UpdatePrintDriver(PrintQueue oldPrinterQueue, string newDriverName)
        {
            PowerShell PowerShellInst = PowerShell.Create();
            // A queue already on driver A that is asked to use A runs no Set-Printer call at all.
            if (oldPrinterQueue.QueueDriver.Name != newDriverName)
            {     
                IDictionary cmdParameters = new Dictionary<String, String>() { { "Name", oldPrinterQueue.Name }, { "DriverName", newDriverName } };
                PowerShellInst.AddCommand("Set-Printer").AddParameters(cmdParameters).Invoke();
                Console.Out.WriteLine("UpdatePrintDriver HadErrors: " + PowerShellInst.HadErrors.ToString());
            }  
            return PowerShellInst.HadErrors;
        }


    }
}
