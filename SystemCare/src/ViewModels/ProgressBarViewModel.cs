/*
 * Holds the visible, indeterminate and title state of a progress bar and runs caller-supplied work
 * on a BackgroundWorker. RunProgressBar shows the bar in indeterminate mode, attaches the caller's
 * work and completion handlers to a new worker, and starts it. Nothing in this class hides the bar
 * again; a caller's completion handler does that, as DiagnoseViewModel does.
 */
using System.ComponentModel;

namespace SystemCare.ViewModels
{
    public class ProgressBarViewModel : ViewModelBase
    {
        private bool _progressBarShow;
        private bool _pbIndeterminate;
        private string _pbTitle;

        public ProgressBarViewModel()
        {
            _pbIndeterminate = false;
            _progressBarShow = false;
        }

        public bool ProgressBarShow
        {
            get { return _progressBarShow; }
            set
            {
                _progressBarShow = value;
                OnPropertyChanged("ProgressBarShow");
            }
        }

        public bool PBIndeterminate
        {
            get { return _pbIndeterminate; }
            set
            {
                _pbIndeterminate = value;
                OnPropertyChanged("PBIndeterminate");
            }
        }

        public string PBTitle
        {
            get { return _pbTitle; }
            set
            {
                _pbTitle = value;
                OnPropertyChanged("PBTitle");
            }
        }

        /// <summary>
        /// BackgroundWorker raises DoWork on a thread-pool thread. When started from the UI thread,
        /// it raises RunWorkerCompleted back on that thread, so the completion handler can update
        /// bound properties. A new worker is created on every call.
        /// </summary>
        public void RunProgressBar(DoWorkEventHandler progBarWork, RunWorkerCompletedEventHandler worker_Complete)
        {

            ProgressBarShow = true;
            PBIndeterminate = true;
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += (sender, e) => progBarWork(sender, e);
            // Progress reports are enabled but go to a handler that does nothing.
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            backgroundWorker.RunWorkerAsync();
            backgroundWorker.RunWorkerCompleted += (sender, e) => worker_Complete(sender, e);
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            //neste caso nao é necessario
        }
    }
}
