using System.Windows;
using System.Windows.Controls;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para AddRuleView.xaml
    /// </summary>
    public partial class AddRuleView : Window
    {
        /// <summary>
        /// Code-behind only loads the XAML. Its DataContext is set by the opener.
        /// </summary>
        public AddRuleView()
        {
            InitializeComponent();
        }
    }
}
