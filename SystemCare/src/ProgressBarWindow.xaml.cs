using System.Windows;

namespace SystemCare {
    /// <summary>
    /// Interaction logic for ProgressBarWindow.xaml
    /// </summary>
    public partial class ProgressBar : Window {
        /// <summary>
        /// Holds only the pbStatus bar; callers drive its value.
        /// </summary>
        public ProgressBar() {
            InitializeComponent();
        }
    }
}
