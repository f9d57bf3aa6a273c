/*
 * Alert rules window that hides instead of closing, so the same instance and its state can be
 * shown again. The button opens a modal AddRuleView that binds to the same data and has the same
 * owner.
 */
using System.Windows;
using System.Windows.Controls;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para AlertRulesView.xaml
    /// </summary>
    public partial class AlertRulesView : Window
    {
        public AlertRulesView()
        {
            InitializeComponent();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps the window object alive for the next time it
            // is shown.
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AddRuleView viewAddRule = new AddRuleView();
            // Shares this window's data context, so the dialog edits the same view model.
            viewAddRule.DataContext = DataContext;
            viewAddRule.Owner = Owner;
            viewAddRule.ShowDialog();
        }
    }
}
