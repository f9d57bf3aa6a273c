/*
 * Samples total CPU load and physical memory use into bindable properties, and rates memory use as
 * low, moderate or high. GetMainSystemInfo does the sampling: it reads the long-lived CPU counter,
 * opens a short-lived counter for free megabytes, and derives used bytes and a percentage from
 * ComputerInfo's total. Each numeric property gets a formatted string twin set right after it, and
 * every setter raises a change notification. getMemoryStatus only reads the last stored
 * percentage, so it reports low until GetMainSystemInfo has run.
 */
using SystemCare.Common;
using Microsoft.VisualBasic.Devices;
using System;
using System.Diagnostics;

namespace SystemCare.ViewModels
{
    /// <summary>
    /// Samples total CPU use and physical memory use for display and gives memory a three-level
    /// health rating.
    /// </summary>
    public class SystemMonitViewModel : ViewModelBase
    {
        #region System Usage Attributes

        /// <summary>
        /// The first NextValue on a rate counter such as "% Processor Time" returns 0, so the first
        /// CPU reading shows 0%.
        /// </summary>
        PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        /// <summary>
        /// Supplies the installed physical memory in bytes, read again on every sample.
        /// </summary>
        ComputerInfo MyComputer = new ComputerInfo();
        /// <summary>
        /// Refreshed by each GetMainSystemInfo call and used as the divisor for the memory
        /// percentage.
        /// </summary>
        ulong totalPhysicalMemory;

        /// <summary>
        /// Backing fields for the bound properties; the string ones hold display text such as
        /// "42.5%".
        /// </summary>
        private float __cpuUsage;
        private string __cpuUsageStr;
        private float __memoryUsagePerc;
        private string __memoryUsagePercStr;
        private string __totalMemoryStr;
        private string __usedMemoryStr;

        public float CPUUsage
        {
            get
            {
                return __cpuUsage;
            }
            set
            {
                __cpuUsage = value;
                OnPropertyChanged("CPUUsage");
            }
        }
        public string CPUUsageStr
        {
            get
            {
                return __cpuUsageStr;
            }
            set
            {
                __cpuUsageStr = value;
                OnPropertyChanged("CPUUsageStr");
            }
        }
        public float MemoryUsagePerc
        {
            get
            {
                return __memoryUsagePerc;
            }
            set
            {
                __memoryUsagePerc = value;
                OnPropertyChanged("MemoryUsagePerc");
            }
        }
        public string MemoryUsagePercStr
        {
            get
            {
                return __memoryUsagePercStr;
            }
            set
            {
                __memoryUsagePercStr = value;
                OnPropertyChanged("MemoryUsagePercStr");
            }
        }
        public string TotalMemoryStr
        {
            get
            {
                return __totalMemoryStr;
            }
            set
            {
                __totalMemoryStr = value;
                OnPropertyChanged("TotalMemoryStr");
            }
        }
        public string UsedMemoryStr
        {
            get
            {
                return __usedMemoryStr;
            }
            set
            {
                __usedMemoryStr = value;
                OnPropertyChanged("UsedMemoryStr");
            }
        }

        #endregion

        #region Status

        /// <summary>
        /// Takes no new sample, so call GetMainSystemInfo first to rate current memory use.
        /// </summary>
        public DiagnoseItem getMemoryStatus()
        {
            DiagnoseItem returnInfo = new DiagnoseItem() { Name = "Uso de Memoria", Origin = EDiagOrigin.SysMonitoring };

            // Thresholds: below 75% is low, 75 up to below 88% is moderate, 88% and above is high.
            // The value is the last one computed by GetMainSystemInfo, 0 if it has never run.
            if (MemoryUsagePerc < 75)
            {
                // Reads the backing field, which always holds the same value as MemoryUsagePerc.
                returnInfo.Details = "Consumo baixo de memória (" + __memoryUsagePerc.ToString("0.#") + "%)";
                returnInfo.Action = "Nenhuma";
            }
            else if (MemoryUsagePerc < 88)
            {
                returnInfo.Details = "Consumo moderado de memória (" + __memoryUsagePerc.ToString("0.#") + "%)";
                returnInfo.Action = "Monitorar";
            }
            else
            {
                returnInfo.Details = "Consumo alto de memória (" + __memoryUsagePerc.ToString("0.#") + "%)";
                returnInfo.Action = "Verificar / Liberar";
            }

            return returnInfo;
        }

        #region MonitorSystem

        /// <summary>
        /// Updates CPU first and then memory, each number just before its text form, so bindings
        /// see matching pairs.
        /// </summary>
        public void GetMainSystemInfo()
        {
            //CPU usage
            CPUUsage = cpuCounter.NextValue();
            CPUUsageStr = CPUUsage.ToString("0.#") + "%";
            //RAM total
            PerformanceCounter ramCounter = new PerformanceCounter("Memory", "Available MBytes");
            // Available MBytes is a current value and not a rate, so a freshly created counter
            // gives a real reading on its first NextValue.
            float freeMemory = ramCounter.NextValue();
            // Disposed at once, so no memory counter is held open between samples.
            ramCounter.Dispose();
            totalPhysicalMemory = MyComputer.TotalPhysicalMemory;
            TotalMemoryStr = Utils.getSizeText((long)totalPhysicalMemory);
            // Available MBytes is converted to bytes; for example 16 GiB total with 4096 MB free
            // gives 12 GiB used, 75%.
            long usedMemory = (long)totalPhysicalMemory - (long)(freeMemory * 1024 * 1024);//bytes
            // Cast to float before dividing, so the ratio is not truncated to 0 by integer
            // division.
            MemoryUsagePerc = (usedMemory / (float)totalPhysicalMemory) * 100;
            UsedMemoryStr = Utils.getSizeText(usedMemory);
            // The "0.#" format keeps at most one decimal, so 75 shows as "75%" and 62.5 as
            // "62.5%".
            MemoryUsagePercStr = MemoryUsagePerc.ToString("0.#") + "%";
        }

        #endregion

        #endregion

    }
}
