/*
 * Reads the processor name, total core count and installed RAM from WMI through System.Management
 * and prints them as one line. Main calls three static helpers in turn, each running its own query
 * with no shared state.
 */
using System;
using System.Management;

namespace HardwareInfo
{
    class HardwareInfo
    {
        static void Main(string[] args)
        {
            String hardwareInfo = "";
            hardwareInfo = hardwareInfo + "CPU: " + GetProcessorInformation();
            hardwareInfo = hardwareInfo + ", Cores " + GetTotalCore();
            hardwareInfo = hardwareInfo + ". RAM: " + GetPhysicalMemory();
            Console.WriteLine(hardwareInfo);
        }

        public static string GetProcessorInformation()
        {
            ManagementClass managClass = new ManagementClass("win32_processor");
            ManagementObjectCollection managCollec = managClass.GetInstances();

            string info = String.Empty;
            // When several processor instances exist, only the last one's Name survives the loop,
            // and with none the result stays empty.
            foreach (ManagementObject managObj in managCollec)
            {
                info = (string)managObj["Name"];
            }

            return info;
        }

        public static string GetPhysicalMemory()
        {
            ManagementScope Scope = new ManagementScope();

            ObjectQuery Query = new ObjectQuery("SELECT Capacity FROM Win32_PhysicalMemory");
            ManagementObjectSearcher Searcher = new ManagementObjectSearcher(Scope, Query);
            ManagementObjectCollection ResultCollection = Searcher.Get();

            long capacity = 0;

            foreach (ManagementObject result in ResultCollection)
            {
                capacity += Convert.ToInt64(result["Capacity"]);
            }

            // Dividing by 1024 then 1048576 divides by 2^30 with truncation, so 17179869184 bytes
            // gives 16, and any total under one GiB gives 0.
            capacity = capacity / 1024 / 1048576;

            return (capacity + "GB");
        }

        public static string GetTotalCore()
        {
            int total = 0;
            ManagementClass managClass = new ManagementClass("Win32_Processor");
            foreach (ManagementObject managObj in managClass.GetInstances())
            {
                // Adds up the cores of every processor socket.
                total += Convert.ToInt32(managObj.Properties["NumberOfCores"].Value);
            }
            // With no processor instances the sum stays 0 and "0" is returned.
            return total.ToString();
        }
    }
}
