/*
 * Code-behind that loads the startup manager markup and binds it to a StartupManagerViewModel
 * resolved from App.Services.
 */
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.ViewModels;

namespace SystemCare.Views;

public partial class StartupManagerView : UserControl
{
    public StartupManagerView()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<StartupManagerViewModel>();
    }
}
