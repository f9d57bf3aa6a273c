/*
 * Top-level view model that holds the section view models and drives the periodic refresh, the
 * alerts and the diagnosis. A timer every 2 seconds refreshes the sensors and the system figures
 * and reports memory use. A timer every minute checks drive C, new startup programs and SMART
 * alerts, passes them to alertsVM and removes them from their source lists. A diagnose request
 * from diagnoseVM collects one status item from each section. Every section property except
 * diagnoseVM is set from outside, and the handlers use them directly, so they must be assigned
 * before the first tick.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Input;
using SystemCare.Clean;

namespace SystemCare.ViewModels
{
    public class SystemCareViewModel : ViewModelBase
    {
        public SystemProcessViewModel processVM { get; set; }
        public SystemRegistryViewModel systemRegVM { get; set; }
        public DiskSmartViewModel diskSmartVM { get; set; }
        public SystemMonitViewModel systemMonitVM { get; set; }
        public SensorsViewModel sensorsVM { get; set; }
        public SystemCleanViewModel cleanVM { get; set; }
        public SystemInitViewModel initVM { get; set; }
        public AlertsViewModel alertsVM { get; set; }
        public DiskViewModel diskVM { get; set; }
        public DiagnoseViewModel diagnoseVM { get; set; }
        public SystemCareViewModel(DiagnoseViewModel diagVM)
        {
            diagnoseVM = diagVM;

            DispatcherTimer timer;
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(dispatcherTimer_Tick);
            // Two seconds. The second timer below reuses the local variable with a one-minute
            // interval.
            timer.Interval = new TimeSpan(0, 0, 2);
            timer.Start();

            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Tick += new EventHandler(dispatcherTimer_Tick_minute);
            timer.Interval = new TimeSpan(0, 1, 0);	//A cada minuto essa propriedade e verificada..
            timer.Start();

            // diagnoseVM calls RunDiagnose through this delegate whenever it asks for a check.
            diagnoseVM.CallCheckDiagnose += new CheckDiagnose(RunDiagnose);
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            sensorsVM.updateSensors();
            systemMonitVM.GetMainSystemInfo();

            // The cast truncates, so a memory use of 73.9 is reported as 73.
            alertsVM.reportIntValue((int)(systemMonitVM.MemoryUsagePerc), EAlertType.MemoryUsagePerc);
        }

        private void dispatcherTimer_Tick_minute(object sender, EventArgs e)
        {
            diskVM.GetDriveInfo();

            foreach (var drive in diskVM.DriveList)
            {
                // Only drives whose name starts with 'C' are reported. The length test avoids an
                // index error on an empty name.
                if (drive.Name.Length > 0 && drive.Name[0] == 'C')  //Evitar uma exceção caso algum drive esteja bugado..
                {
                    alertsVM.reportIntValue((int)(drive.FreeSizePerc), EAlertType.DiskFreeSpacePerc);
                    // Divides by 1,048,576 before reporting, so 5,368,709,120 becomes 5120.
                    alertsVM.reportIntValue((int)(drive.FreeSize / (1024 * 1024)), EAlertType.DiskFreeSpace);
                }
            }

            initVM.getSysInitProgInfo();
            // The loop walks backwards so that RemoveAt does not shift items it has not visited
            // yet. Each new program is reported once and then dropped from the list.
            for (int i = initVM.NewInitPrograms.Count - 1; i >= 0; i--)
            {
                string alertstr = initVM.NewInitPrograms[i].Name + "  Caminho: " + initVM.NewInitPrograms[i].Path;
                alertsVM.reportAlert(alertstr, EAlertType.NewInitApps);
                initVM.NewInitPrograms.RemoveAt(i);
            }

            diskSmartVM.hdSmartUpdate();
            // Same backward walk: each SMART alert is reported once and then removed, so the next
            // tick does not repeat it.
            for (int i = diskSmartVM.alertList.Count - 1; i >= 0; i--)
            {
                AlertValue alert = diskSmartVM.alertList[i];
                alertsVM.reportAlert(alert.strValue, EAlertType.SMART);
                diskSmartVM.alertList.Remove(alert);
            }
        }

        /// <summary>
        /// Adds the items in a fixed order: cleaning, startup, registry, memory, main drive, then
        /// every SMART item. The cleaning status runs a full size analysis synchronously.
        /// </summary>
        private void RunDiagnose()
        {
            diagnoseVM.addDiagnose(cleanVM.getStatus());
            diagnoseVM.addDiagnose(initVM.getStatus());
            diagnoseVM.addDiagnose(systemRegVM.getStatus());
            diagnoseVM.addDiagnose(systemMonitVM.getMemoryStatus());
            diagnoseVM.addDiagnose(diskVM.getMainUnitStatus());
            foreach (var item in diskSmartVM.getStatus())
            {
                diagnoseVM.addDiagnose(item);
            }
        }
    }

    /// <summary>
    /// ICommand that wraps a delegate and an optional predicate, used by the view models for button
    /// bindings.
    /// </summary>
    public class RelayCommand : ICommand
    {
        #region Fields

        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new command.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A command must always have something to execute. The predicate may be null.
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always enabled.
            return _canExecute == null ? true : _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers are stored on CommandManager.RequerySuggested, so WPF re-queries CanExecute
            // on its own input events instead of the command raising the event.
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // A null parameter is replaced by the string "<N/A>", so the delegate never receives
            // null.
            _execute(parameter ?? "<N/A>");
        }

        #endregion
    }
}
