// Stand-in for the WPF Toolkit's charting (assembly System.Windows.Controls.DataVisualization.Toolkit),
// which is not served here. Only what the WPF app's DiskView.xaml uses: a Chart control placed by
// name, with no series; it draws nothing.
namespace System.Windows.Controls.DataVisualization.Charting;

public class Chart : Control
{
}
