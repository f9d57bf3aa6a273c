/*
 * Starts the WPF app: sets up a daily rolling Serilog file log, offers non-elevated users a
 * relaunch with administrator rights, builds the dependency-injection container, and applies the
 * theme and accent color saved in settings.json. Views get their view models from the static
 * Services provider, so it is built before base.OnStartup runs. Services are registered as shared
 * singletons and view models as transients. OnExit flushes the log.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SystemCare.Core.Helpers;
using SystemCare.Core.Services;
using SystemCare.ViewModels;

namespace SystemCare;

public partial class App : Application
{
    /// <summary>
    /// Stays null until OnStartup builds the container, and view constructors read it, so it can
    /// only be used after that point.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// The logger is configured first so every later step, including the appearance warning, can
    /// write to it; the rolling sink adds the day to the 'systemcare-.log' name and keeps seven
    /// files.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Configure Serilog
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SystemCare", "Logs", "systemcare-.log"),
                rollingInterval: Serilog.RollingInterval.Day,
                retainedFileCountLimit: 7,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Information("SystemCare starting...");

        // Check admin privileges and offer to elevate
        if (!AdminHelper.IsRunningAsAdmin())
        {
            var result = MessageBox.Show(
                "SystemCare requires administrator privileges for full functionality. " +
                "Some features may not work correctly without elevated permissions.\n\n" +
                "Do you want to restart as administrator?",
                "Administrator Privileges Required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Only a successful relaunch ends this instance; if the user declines or the
                // relaunch fails, startup continues without elevation.
                if (AdminHelper.RestartAsAdmin())
                {
                    // Shutdown and return skip container setup and theming for this ending
                    // instance; the Exit event still runs OnExit, which flushes the log.
                    Shutdown();
                    return;
                }
                else
                {
                    MessageBox.Show("Failed to restart with administrator privileges.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        // Configure DI
        var services = new ServiceCollection();
        ConfigureServices(services);
        Services = services.BuildServiceProvider();

        // Apply saved theme and accent color
        ApplySavedAppearance();

        base.OnStartup(e);
    }

    private static void ApplySavedAppearance()
    {
        try
        {
            var settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SystemCare", "settings.json");

            // With no saved settings, the default theme stays untouched.
            if (!File.Exists(settingsPath)) return;

            var json = File.ReadAllText(settingsPath);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // If the root is not a JSON object, TryGetProperty throws, and the catch below logs it
            // instead of stopping startup.
            var root = doc.RootElement;

            var paletteHelper = new PaletteHelper();
            var theme = paletteHelper.GetTheme();

            // Only a real JSON boolean is applied; a string such as "true" or a missing key leaves
            // the base theme as it is.
            if (root.TryGetProperty("IsDarkMode", out var isDark) &&
                (isDark.ValueKind == System.Text.Json.JsonValueKind.True ||
                 isDark.ValueKind == System.Text.Json.JsonValueKind.False))
            {
                theme.SetBaseTheme(isDark.GetBoolean() ? BaseTheme.Dark : BaseTheme.Light);
            }

            if (root.TryGetProperty("AccentColor", out var accent) && accent.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // Maps a known accent name to a fixed color, and any other name gives null: "Teal"
                // sets the primary color, while "Purple" leaves it unchanged.
                var color = accent.GetString() switch
                {
                    "DeepPurple" => (Color?)Color.FromRgb(0x67, 0x3A, 0xB7),
                    "Blue" => Color.FromRgb(0x21, 0x96, 0xF3),
                    "Teal" => Color.FromRgb(0x00, 0x96, 0x88),
                    "Green" => Color.FromRgb(0x4C, 0xAF, 0x50),
                    "Orange" => Color.FromRgb(0xFF, 0x98, 0x00),
                    "Red" => Color.FromRgb(0xF4, 0x43, 0x36),
                    "Pink" => Color.FromRgb(0xE9, 0x1E, 0x63),
                    "Indigo" => Color.FromRgb(0x3F, 0x51, 0xB5),
                    _ => null
                };
                if (color.HasValue) theme.SetPrimaryColor(color.Value);
            }

            paletteHelper.SetTheme(theme);
        }
        catch (Exception ex)
        {
            // Malformed JSON, file errors or palette failures only log a warning, and the app
            // starts with its current look.
            Log.Warning(ex, "Failed to apply saved appearance at startup");
        }
    }

    /// <summary>
    /// Singletons give every consumer the same service instance; transient view models mean each
    /// GetRequiredService call in a view constructor creates a new one.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        // Sends Microsoft.Extensions.Logging ILogger calls to the static Serilog logger configured
        // in OnStartup.
        services.AddLogging(builder => builder.AddSerilog());

        // Core services
        services.AddSingleton<IBackupService, BackupService>();
        services.AddSingleton<IUninstallerService, UninstallerService>();
        services.AddSingleton<IRegistryCleanerService, RegistryCleanerService>();
        services.AddSingleton<ILeftoverScanner, LeftoverScanner>();
        services.AddSingleton<ISystemCleanerService, SystemCleanerService>();
        services.AddSingleton<IStartupManagerService, StartupManagerService>();
        services.AddSingleton<IDiskAnalyzerService, DiskAnalyzerService>();
        services.AddSingleton<IDuplicateFinderService, DuplicateFinderService>();
        services.AddSingleton<IDriveWiperService, DriveWiperService>();
        services.AddSingleton<IBrowserExtensionService, BrowserExtensionService>();

        // ViewModels
        services.AddTransient<MainViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<UninstallerViewModel>();
        services.AddTransient<RegistryCleanerViewModel>();
        services.AddTransient<BackupManagerViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SystemCleanerViewModel>();
        services.AddTransient<StartupManagerViewModel>();
        services.AddTransient<DiskAnalyzerViewModel>();
        services.AddTransient<DuplicateFinderViewModel>();
        services.AddTransient<DriveWiperViewModel>();
        services.AddTransient<BrowserExtensionsViewModel>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("SystemCare shutting down...");
        // Writes pending log events to the file before the process ends.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
