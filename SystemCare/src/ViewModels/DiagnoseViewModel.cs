/*
 * Keeps a bindable list of diagnostic results and sends a chosen result to the matching part of
 * the UI. RunDiagnose empties the list and raises CallCheckDiagnose; other code can append results
 * through addDiagnose. GoDiagnoseCommand turns an item's Origin into a pair of indices for the
 * callChangeUiTab event. The progress bar properties keep their values in a ProgressBarViewModel
 * and also raise change notifications on this object, so bindings to either object update.
 */
using System.Collections.ObjectModel; 
using Microsoft.Win32;
using System.Management; 
using System.ComponentModel; 
using System.Windows; 
using System.Windows.Threading; 
using System.Windows.Shell; 
using System.Windows.Controls; 
using System.Windows.Input; 

namespace SystemCare.ViewModels
{
    public class DiagnoseViewModel : ViewModelBase
    {
        // diagnostico
        private ObservableCollection<DiagnoseItem> __diagnoseList;
        private ICommand _RunDiagnose;
        public ObservableCollection<DiagnoseItem> DiagnoseList
        {
            get
            {
                return __diagnoseList;
            }
            set
            {
                __diagnoseList = value;
                OnPropertyChanged("DiagnoseList");
            }
        }

        public event CheckDiagnose CallCheckDiagnose;

        private ICommand _goDiagnoseCommand;
        public ProgressBarViewModel ProgBarVM;

        public DiagnoseViewModel()
        {
            DiagnoseList = new ObservableCollection<DiagnoseItem>();
            ProgBarVM = new ProgressBarViewModel();
        }

        public event ChangeUITab callChangeUiTab;

        /// <summary>
        /// The list is cleared before the event is raised, so results from the previous run are
        /// gone before new ones arrive. Invoke runs the handlers synchronously, so the message box
        /// appears only after every handler has returned.
        /// </summary>
        private void CheckDiagnose()
        {
            DiagnoseList.Clear();
            CallCheckDiagnose.Invoke();
            MessageBox_Show(null, "Diagnóstico finalizado!", "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, MessageBoxOptions.None);
        }

        public void addDiagnose(DiagnoseItem DiagItem)
        {
            DiagnoseList.Add(DiagItem);
        }
        public ICommand RunDiagnose
        {
            get
            {
                if (_RunDiagnose == null)
                    _RunDiagnose = new RelayCommand(o => CheckDiagnose(), null);
                return _RunDiagnose;
            }
        }

        public ICommand GoDiagnoseCommand
        {
            get
            {
                if (_goDiagnoseCommand == null)
                    _goDiagnoseCommand = new RelayCommand(GoDiagnose, null);
                return _goDiagnoseCommand;
            }
        }

        /// <summary>
        /// The item arrives as the command parameter and is cast with "as". Each origin maps to a
        /// fixed pair passed to callChangeUiTab, for example Disk gives (1, 1) and Registry gives
        /// (0, 2). Any origin without a case does nothing.
        /// </summary>
        private void GoDiagnose(object parameter)
        {
            DiagnoseItem DiagItem = parameter as DiagnoseItem;
            switch (DiagItem.Origin)
            {
                case EDiagOrigin.Clean:
                    callChangeUiTab(0, 0);
                    break;
                case EDiagOrigin.Initialization:
                    callChangeUiTab(0, 1);
                    break;
                case EDiagOrigin.SysMonitoring:
                    callChangeUiTab(1, 0);
                    break;
                case EDiagOrigin.Disk:
                    callChangeUiTab(1, 1);
                    break;
                case EDiagOrigin.Registry:
                    callChangeUiTab(0, 2);
                    break;

            }
        }

        /// <summary>
        /// The flags are set through the forwarding properties so that this object raises
        /// notifications. RunProgressBar then sets the same two flags again on ProgBarVM before
        /// starting its worker.
        /// </summary>
        public void RunDiagnoseProgBar()
        {
            PBIndeterminate = true;
            PBTitle = "Executando Diagnóstico...";
            ProgressBarShow = true;
            ProgBarVM.RunProgressBar(progBar_DoDiagnoseWork, progBar_DiagnoseComplete);
        }

        /// <summary>
        /// Storage is in ProgBarVM. Raising the notification here as well refreshes views bound to
        /// this view model.
        /// </summary>
        public bool ProgressBarShow
        {
            get { return ProgBarVM.ProgressBarShow; }
            set
            {
                ProgBarVM.ProgressBarShow = value;
                OnPropertyChanged("ProgressBarShow");
            }
        }

        public bool PBIndeterminate
        {
            get { return ProgBarVM.PBIndeterminate; }
            set
            {
                ProgBarVM.PBIndeterminate = value;
                OnPropertyChanged("PBIndeterminate");
            }
        }

        public string PBTitle
        {
            get { return ProgBarVM.PBTitle; }
            set
            {
                ProgBarVM.PBTitle = value;
                OnPropertyChanged("PBTitle");
            }
        }

        private void progBar_DoDiagnoseWork(object sender, DoWorkEventArgs e)
        {

        }
        /// <summary>
        /// Runs when the worker finishes. It hides the bar and turns indeterminate mode off,
        /// undoing what RunDiagnoseProgBar turned on.
        /// </summary>
        private void progBar_DiagnoseComplete(object sender, RunWorkerCompletedEventArgs e)
        {
            ProgressBarShow = false;
            PBIndeterminate = false;
        }

    }

    /// <summary>
    /// One row of diagnostic output. Origin is the only field GoDiagnose reads; it picks the target
    /// tab.
    /// </summary>
    public class DiagnoseItem : ViewModelBase
    {
        public string Name { get; set; }
        public string Details { get; set; }
        public string Action { get; set; }
        public EDiagOrigin Origin { get; set; }

    }
}
