/*
 * Registers and removes Windows standard TCP/IP printer ports through WMI's Win32_TCPIPPrinterPort
 * class, and every port it creates points at the local machine. CreateLoopbackPort wraps the name
 * and number in a LoopbackPort and writes that to a new port instance. DeleteLoopbackPort scans
 * the existing ports by name. Both methods print the exception and return false instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Management;

namespace PrintQueueManager
{
    public class LoopbackPort
    {
        public string ipAddress { get; set; }
        public int portNumber { get; set; }
        public string portName { get; set; }

        public LoopbackPort(string name,int number) 
        {
            portName = name;
            portNumber = number;
            // The host is fixed here, so any port built from this class targets the local machine
            // whatever name or number is passed.
            ipAddress = "127.0.0.1";
        }
    }


    class LoopbackPortManager
    {
        public bool CreateLoopbackPort(string name, string port)
        {
            try
            {
                // Convert.ToInt32 throws on a non-numeric string such as "91x", which goes to the
                // catch and returns false before any WMI object is made.
                LoopbackPort lp = new LoopbackPort(name, Convert.ToInt32(port));

                ManagementClass classInstance = new
                   ManagementClass("Win32_TCPIPPrinterPort");
                    ManagementObject newPort = classInstance.CreateInstance();
                    newPort["Name"] = lp.portName;
                    newPort["HostAddress"] = lp.ipAddress;
                    newPort["PortNumber"] = lp.portNumber;
                    newPort["Protocol"] = 1; //RAW = 1, LPR = 2
                    newPort["SNMPCommunity"] = "public";
                    newPort["SNMPEnabled"] = false;
                    PutOptions options = new PutOptions();
                    // UpdateOrCreate overwrites an existing port with the same name instead of
                    // raising an error, so repeating the call with the same name is harmless.
                    options.Type = PutType.UpdateOrCreate;
                    newPort.Put(options);
                return true;
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("LoopbackPortManager : CreateLoopbackPort Error: " + ex.Message);
                Console.Out.WriteLine("LoopbackPortManager : CreateLoopbackPort StackTrace: " + ex.StackTrace);
                return false;
            }
        }

        public bool DeleteLoopbackPort(string portName) 
        {
           
            try 
            {            
                ManagementClass classInstance = new
                    ManagementClass("Win32_TCPIPPrinterPort");
                foreach (ManagementObject tcpPort in classInstance.GetInstances().Cast<ManagementObject>())
                {
                    // The comparison is exact and case-sensitive, and every matching port is
                    // deleted; finding no match still returns true.
                    if (tcpPort.Properties["Name"].Value.ToString() == portName)
                    {
                        tcpPort.Delete();
                    }
                }
                return true;
            }

            catch (Exception ex)
            {
                Console.Out.WriteLine("LoopbackPortManager : DeleteLoopbackPort Error: " + ex.Message);
                Console.Out.WriteLine("LoopbackPortManager : DeleteLoopbackPort StackTrace: " + ex.StackTrace);
                return false;
            }
        }
    }
}
