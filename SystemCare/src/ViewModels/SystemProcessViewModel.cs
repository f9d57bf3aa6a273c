/*
 * Shows the running processes in a list that is refreshed every second. The constructor starts a
 * one-second DispatcherTimer whose tick asks ProcessCPU to refresh its list. It also subscribes to
 * ProcessCPU's new-process, update and closed events. These handlers add, refresh or remove
 * ProcessView rows matched by process ID, so the collection follows whatever ProcessCPU reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Threading;

namespace SystemCare.ViewModels
{   
    public class SystemProcessViewModel : ViewModelBase
    {
        #region ProcessList

        private ObservableCollection<ProcessView> _processData;
        public ObservableCollection<ProcessView> ProcessData
        {
            get
            {
                return _processData;
            }
            set
            {
                _processData = value;
                OnPropertyChanged("ProcessData");
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The collection must exist before the events are hooked, since the handlers add to it and
        /// search it.
        /// </summary>
        public SystemProcessViewModel()
        {
            _processData = new ObservableCollection<ProcessView>();
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();
            Example_Load();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            //Update all processes
            ProcessCPU.UpdateProcessList();
            // Assigning the property to itself only raises the change notification for
            // ProcessData; rows change through their own properties.
            ProcessData = ProcessData;
        }
        #endregion

        #region ProcessManager

        /// <summary>
        /// A new process gets a row holding its ID, name, CPU usage and private memory.
        /// </summary>
        private void OnNewProcess(ProcessInfo TempProcess)
        {
            ProcessData.Add(new ProcessView()
            {
                Name = TempProcess.Name,
                CPU = TempProcess.CpuUsageNumber,
                ID = TempProcess.ID,
                Memory = TempProcess.PrivateMemory
            });
        }

        private void OnProcessUpdate(ProcessInfo TempProcess)
        {
            // Single requires exactly one row with this ID.
            ProcessView cItem = ProcessData.Single(x => x.ID == TempProcess.ID);
            if (cItem != null)
            {
                cItem.CPU = TempProcess.CpuUsageNumber;
                cItem.Memory = TempProcess.PrivateMemory;
            }
        }

        private void OnProcessClosed(ProcessInfo TempProcess)
        {
            // Same lookup by ID as for updates; the row is then removed from the visible list.
            ProcessView cItem = ProcessData.Single(x => x.ID == TempProcess.ID);
            if (cItem != null)
            {
                ProcessData.Remove(cItem);
            }
        }

        /// <summary>
        /// Subscribes the three handlers to ProcessCPU; without these the timer refreshes data that
        /// no row reflects.
        /// </summary>
        private void Example_Load()
        {
            // Hook up our events
            ProcessCPU.CallNewProcess += new NewProcessEvent(OnNewProcess);
            ProcessCPU.CallProcessUpdate += new ProcessUpdateEvent(OnProcessUpdate);
            ProcessCPU.CallProcessClose += new ProcessCloseEvent(OnProcessClosed);
        }
        #endregion
    }
    /// <summary>
    /// One row in the process list; CPU and Memory raise change notifications, so the timer's
    /// updates show at once.
    /// </summary>
    public class ProcessView : ViewModelBase
    {
        /// <summary>
        /// Process ID used to find the row when an update or close event arrives.
        /// </summary>
        public int ID { get; set; }
        public string Name { get; set; }
        private float __cpu;
        public float CPU 
        {
            get
            {
                return __cpu;
            }
            set
            {
                __cpu = value;
                OnPropertyChanged("CPU");
            }
        }
        private long __memory;
        public long Memory
        {
            get
            {
                return __memory;
            }
            set
            {
                __memory = value;
                OnPropertyChanged("Memory");
            }
        }
    }
}
