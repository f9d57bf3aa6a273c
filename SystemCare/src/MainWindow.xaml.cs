using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.ViewModels;

namespace SystemCare;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // StartupUri creates this window after App.OnStartup has built App.Services.
        DataContext = App.Services.GetRequiredService<MainViewModel>();
    }
}
