/*
 * Code-behind for the cleaning view that builds a ProgressBar window sharing the control's
 * DataContext and shows every message box its SystemCleanViewModel requests.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SystemCare.ViewModels;
using CheckBox = System.Windows.Controls.CheckBox;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para SystemCleanView.xaml
    /// </summary>
    public partial class SystemCleanView : UserControl
    {
        /// <summary>
        /// Built once in the constructor and kept private; this class never shows it.
        /// </summary>
        private ProgressBar progBar;
        
        public SystemCleanView()
        {
            // The DataContext must already be a SystemCleanViewModel when this returns, because
            // the constructor subscribes to its MessageBoxRequest event.
            InitializeComponent();
            progBar = new ProgressBar()
            {
                DataContext = this.DataContext,
                Owner = Window.GetWindow(this)
            };
            (this.DataContext as SystemCleanViewModel).MessageBoxRequest += new EventHandler<MvvmMessageBoxEventArgs>(CleanView_MessageBoxRequest);
        }

        /// <summary>
        /// The event args carry the message box and show it themselves, so the view holds no dialog
        /// logic.
        /// </summary>
        void CleanView_MessageBoxRequest(object sender, MvvmMessageBoxEventArgs e)
        {
            e.Show();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            
        }

       
    }
}
