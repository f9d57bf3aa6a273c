using System.Windows;
using System.Windows.Controls;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        /// <summary>
        /// Code-behind only loads the XAML.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
