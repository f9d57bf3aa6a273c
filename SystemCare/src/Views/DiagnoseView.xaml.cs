/*
 * Code-behind for the diagnosis view that builds a ProgressBar window sharing the control's
 * DataContext, shows every message box its DiagnoseViewModel requests, and keeps resized grid
 * columns at least 90 wide.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SystemCare.ViewModels;
using System.Windows.Threading;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para DiagnoseView.xaml
    /// </summary>
    public partial class DiagnoseView : UserControl
    {
        /// <summary>
        /// Built once in the constructor and exposed publicly; this class itself never shows it.
        /// </summary>
        public ProgressBar progBar;
        
        public DiagnoseView()
        {
            // The DataContext must already be a DiagnoseViewModel when this returns, because the
            // constructor subscribes to its MessageBoxRequest event.
            InitializeComponent();
            progBar = new ProgressBar()
            {
                DataContext = this.DataContext,
                Owner = Window.GetWindow(this)
            };

           
            (this.DataContext as DiagnoseViewModel).MessageBoxRequest += new EventHandler<MvvmMessageBoxEventArgs>(DiagnoseView_MessageBoxRequest);
        }

        void DiagnoseView_MessageBoxRequest(object sender, MvvmMessageBoxEventArgs e)
        {
            e.Show();
        }

        private void HandleColumnHeaderSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            // A header resized to 90 or narrower, for example dragged to 60, gets its column set
            // back to 90 and the event marked handled.
            if (sizeChangedEventArgs.NewSize.Width <= 90)
            {
                sizeChangedEventArgs.Handled = true;
                ((GridViewColumnHeader)sender).Column.Width = 90;
            }
        }






    }
}
