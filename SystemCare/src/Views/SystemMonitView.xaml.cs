/*
 * Code-behind for SystemMonitView that only loads the control's XAML layout and adds no logic of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;
using SystemCare.ViewModels;

namespace SystemCare.Views
{
    /// <summary>
    /// Lógica interna para SystemMonitView.xaml
    /// </summary>
    public partial class SystemMonitView : UserControl
    {
        public SystemMonitView()
        {
            InitializeComponent();
        }
    }
}
