/*
 * Code-behind for SystemInitView that loads the control's XAML layout and adds no logic of its own
 * in this class.
 */
using System.Windows;
using System.Windows.Controls;
using SystemCare.ViewModels;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para SystemInitView.xaml
    /// </summary>
    public partial class SystemInitView : UserControl
    {
        public SystemInitView()
        {
            InitializeComponent();
        }

        private void StartProgramListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
       

       


    }
}
