/*
 * Code-behind that builds an AlertRulesView window once, hides it at once and shows that same
 * instance whenever the button is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using SystemCare.ViewModels;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para AlertsView.xaml
    /// </summary>
    public partial class AlertsView : UserControl
    {
        private AlertRulesView rulesView;

        public AlertsView()
        {
            InitializeComponent();

            // Assignment copies the current DataContext once; a DataContext set on the control
            // later does not reach this window.
            rulesView = new AlertRulesView()
            {
                DataContext = this.DataContext,
                Owner = Window.GetWindow(this)
            };
            rulesView.Hide();

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            rulesView.Show();
        }



    }
}
