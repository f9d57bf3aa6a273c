/*
 * Loads the settings markup, binds it to a SettingsViewModel from App.Services, and opens clicked
 * hyperlinks outside the app.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.ViewModels;

namespace SystemCare.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<SettingsViewModel>();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Shell execution hands the URI to its default handler, and setting Handled stops the
        // control from navigating itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }
}
