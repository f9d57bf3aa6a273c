/*
 * Holds the Settings page state: the constructor reads saved values from a JSON file under local
 * app data, or falls back to defaults and the currently active MaterialDesign theme, and exposes
 * them as bindable properties and commands. Changing dark mode or the accent color applies it to
 * the palette at once and writes every current value to the file, except while the constructor is
 * still loading. The other settings reach the file when the save command runs or with one of those
 * autosaves. AppSettings is the shape written to and read from the file, and AccentColors maps the
 * stored keys to actual colors.
 */
using System.Windows;
using System.IO;
using System.Text.Json;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace SystemCare.ViewModels;

/// <summary>
/// Represents an accent color option for theme selection.
/// </summary>
public class AccentColorOption
{
    public string Name { get; }
    public string Key { get; }
    public Color Color { get; }
    /// <summary>
    /// A new SolidColorBrush is built on every read, so each binding that reads this gets its own
    /// brush instance.
    /// </summary>
    public Brush ColorBrush => new SolidColorBrush(Color);

    public AccentColorOption(string name, string key, Color color)
    {
        Name = name;
        Key = key;
        Color = color;
    }
}

/// <summary>
/// ViewModel for the Settings page.
/// </summary>
public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Gets the settings file path.
    /// </summary>
    private static readonly string SettingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SystemCare", "settings.json");

    /// <summary>
    /// Set only around LoadSettings in the constructor, so the change handlers still apply the
    /// theme but skip writing the file while values are being filled in from disk.
    /// </summary>
    private bool _isLoading;

    // General Settings
    [ObservableProperty]
    private bool _isDarkMode;

    [ObservableProperty]
    private bool _createBackupsBeforeClean = true;

    [ObservableProperty]
    private int _backupRetentionDays = 30;

    // UI Settings
    [ObservableProperty]
    private bool _scanOnStartup;

    [ObservableProperty]
    private bool _showSystemComponents;

    // Uninstall Settings
    [ObservableProperty]
    private bool _confirmBeforeUninstall = true;

    [ObservableProperty]
    private bool _scanForLeftoversAfterUninstall = true;

    // Storage Settings
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _logDirectory = string.Empty;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _backupDirectory = string.Empty;

    // Theme Settings
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _selectedAccentColor = "DeepPurple";

    /// <summary>
    /// Key is the value stored in SelectedAccentColor and persisted; ApplyAccentColor looks it up
    /// here case-insensitively, so a stored key not in this list leaves the palette's current
    /// primary color unchanged.
    /// </summary>
    public List<AccentColorOption> AccentColors { get; } = new()
    {
        new AccentColorOption("Deep Purple", "DeepPurple", Color.FromRgb(0x67, 0x3A, 0xB7)),
        new AccentColorOption("Blue", "Blue", Color.FromRgb(0x21, 0x96, 0xF3)),
        new AccentColorOption("Teal", "Teal", Color.FromRgb(0x00, 0x96, 0x88)),
        new AccentColorOption("Green", "Green", Color.FromRgb(0x4C, 0xAF, 0x50)),
        new AccentColorOption("Orange", "Orange", Color.FromRgb(0xFF, 0x98, 0x00)),
        new AccentColorOption("Red", "Red", Color.FromRgb(0xF4, 0x43, 0x36)),
        new AccentColorOption("Pink", "Pink", Color.FromRgb(0xE9, 0x1E, 0x63)),
        new AccentColorOption("Indigo", "Indigo", Color.FromRgb(0x3F, 0x51, 0xB5))
    };

    public SettingsViewModel()
    {
        // The flag must be raised before LoadSettings and cleared after it; otherwise each
        // property assigned during loading would trigger an autosave of a half-filled state.
        _isLoading = true;
        LoadSettings();
        _isLoading = false;
    }

    /// <summary>
    /// Loads settings from file or uses defaults.
    /// </summary>
    private void LoadSettings()
    {
        // Both folders are always fixed paths under local app data; they are not part of
        // AppSettings and are never read from or written to the file.
        LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SystemCare", "Logs");

        BackupDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SystemCare", "Backups");

        try
        {
            if (File.Exists(SettingsFilePath))
            {
                var json = File.ReadAllText(SettingsFilePath);
                // Properties missing from the file keep the AppSettings initializer values, for
                // example BackupRetentionDays stays 30; a file containing just null gives null and
                // falls through to the defaults below.
                var settings = JsonSerializer.Deserialize<AppSettings>(json);
                if (settings != null)
                {
                    IsDarkMode = settings.IsDarkMode;
                    // A file without an accent value falls back to the same key as the field
                    // initializer.
                    SelectedAccentColor = settings.AccentColor ?? "DeepPurple";
                    CreateBackupsBeforeClean = settings.CreateBackupsBeforeClean;
                    ScanOnStartup = settings.ScanOnStartup;
                    BackupRetentionDays = settings.BackupRetentionDays;
                    ShowSystemComponents = settings.ShowSystemComponents;
                    ConfirmBeforeUninstall = settings.ConfirmBeforeUninstall;
                    ScanForLeftoversAfterUninstall = settings.ScanForLeftoversAfterUninstall;
                    // Property setters only fire the change handlers when the value differs, so a
                    // loaded false or DeepPurple would not be applied; these explicit calls make
                    // sure the loaded theme is always applied.
                    ApplyTheme(IsDarkMode);
                    ApplyAccentColor(SelectedAccentColor);
                    return;
                }
            }
        }
        catch
        {
            // Fallback to defaults if settings file is corrupted.
        }

        // Default theme when no settings are saved yet.
        var paletteHelper = new PaletteHelper();
        // With no usable file, dark mode follows whatever base theme is already active; the accent
        // is not set here, so the palette keeps its current primary color while
        // SelectedAccentColor stays DeepPurple.
        var theme = paletteHelper.GetTheme();
        IsDarkMode = theme.GetBaseTheme() == BaseTheme.Dark;
        CreateBackupsBeforeClean = true;
        ScanOnStartup = false;
        BackupRetentionDays = 30;
        ShowSystemComponents = false;
        ConfirmBeforeUninstall = true;
        ScanForLeftoversAfterUninstall = true;
    }

    /// <summary>
    /// Selects an accent color.
    /// </summary>
    [RelayCommand]
    private void SelectAccentColor(string colorKey)
    {
        // Goes through the property so OnSelectedAccentColorChanged applies and saves it; choosing
        // the key already selected changes nothing and writes nothing.
        SelectedAccentColor = colorKey;
    }

    /// <summary>
    /// Applies the theme (dark/light mode).
    /// </summary>
    private void ApplyTheme(bool isDark)
    {
        var paletteHelper = new PaletteHelper();
        var theme = paletteHelper.GetTheme();
        // Only the base theme is switched; the primary color in the fetched theme is kept.
        theme.SetBaseTheme(isDark ? BaseTheme.Dark : BaseTheme.Light);
        paletteHelper.SetTheme(theme);
    }

    /// <summary>
    /// Applies the accent color.
    /// </summary>
    private void ApplyAccentColor(string colorName)
    {
        try
        {
            var paletteHelper = new PaletteHelper();
            var theme = paletteHelper.GetTheme();

            // A null colorName never matches, since Equals with null returns false, so nothing is
            // applied.
            var accentOption = AccentColors.FirstOrDefault(c =>
                c.Key.Equals(colorName, StringComparison.OrdinalIgnoreCase));

            if (accentOption != null)
            {
                theme.SetPrimaryColor(accentOption.Color);
                paletteHelper.SetTheme(theme);
            }
        }
        catch
        {
            // Fall back to the theme's current color if the preset is invalid.
        }
    }

    /// <summary>
    /// Saves settings to file; a failed write is passed on only when throwOnError is set.
    /// </summary>
    private void SaveSettingsToFile(bool throwOnError = false)
    {
        try
        {
            // On first save the SystemCare folder may not exist yet, so it is created before
            // writing.
            var directory = Path.GetDirectoryName(SettingsFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Captures current property values only; the two directory properties are not saved.
            var settings = new AppSettings
            {
                IsDarkMode = IsDarkMode,
                AccentColor = SelectedAccentColor,
                CreateBackupsBeforeClean = CreateBackupsBeforeClean,
                ScanOnStartup = ScanOnStartup,
                BackupRetentionDays = BackupRetentionDays,
                ShowSystemComponents = ShowSystemComponents,
                ConfirmBeforeUninstall = ConfirmBeforeUninstall,
                ScanForLeftoversAfterUninstall = ScanForLeftoversAfterUninstall
            };

            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(settings, options);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch when (!throwOnError)
        {
            // Silent fail.
        }
    }

    /// <summary>
    /// Saves all settings.
    /// </summary>
    [RelayCommand]
    private void SaveSettings()
    {
        try
        {
            // A failed write is passed on here, so the error message shows instead of success.
            SaveSettingsToFile(throwOnError: true);
            // Reached only after the write returned, so a failed write shows the error box
            // instead.
            MessageBox.Show(
                "Settings saved successfully.",
                "Settings Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to save settings.\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Resets settings to defaults.
    /// </summary>
    [RelayCommand]
    private void ResetToDefaults()
    {
        var result = MessageBox.Show(
            "Are you sure you want to reset all settings to their default values?",
            "Confirm Reset",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        // Unlike the startup fallback, reset forces light mode. Each autosave triggered by
        // IsDarkMode or SelectedAccentColor writes every current property, so the values assigned
        // after them here reach the file with a later save; if neither of those two changes, reset
        // writes nothing.
        IsDarkMode = false;
        SelectedAccentColor = "DeepPurple";
        CreateBackupsBeforeClean = true;
        ScanOnStartup = false;
        BackupRetentionDays = 30;
        ShowSystemComponents = false;
        ConfirmBeforeUninstall = true;
        ScanForLeftoversAfterUninstall = true;
    }

    /// <summary>
    /// Opens the log folder in Explorer.
    /// </summary>
    [RelayCommand]
    private void OpenLogFolder()
    {
        try
        {
            if (!Directory.Exists(LogDirectory))
            {
                Directory.CreateDirectory(LogDirectory);
            }

            // The folder is created first so Explorer is always given an existing path.
            System.Diagnostics.Process.Start("explorer.exe", LogDirectory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Could not open log folder.\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the backup folder in Explorer.
    /// </summary>
    [RelayCommand]
    private void OpenBackupFolder()
    {
        try
        {
            if (!Directory.Exists(BackupDirectory))
            {
                Directory.CreateDirectory(BackupDirectory);
            }

            System.Diagnostics.Process.Start("explorer.exe", BackupDirectory);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Could not open backup folder.\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Clears all log files.
    /// </summary>
    [RelayCommand]
    private void ClearLogs()
    {
        var result = MessageBox.Show(
            "Are you sure you want to delete all log files?",
            "Confirm Clear Logs",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            if (Directory.Exists(LogDirectory))
            {
                // Only files directly in the log folder matching the pattern are removed;
                // subfolders are left alone.
                var logFiles = Directory.GetFiles(LogDirectory, "*.log");
                foreach (var file in logFiles)
                {
                    try
                    {
                        // A file that cannot be deleted is skipped, so the success message below
                        // still shows even if some logs remain.
                        File.Delete(file);
                    }
                    catch
                    {
                        // Skip files that are in use or protected.
                    }
                }
            }

            // Also shown when the log folder does not exist and nothing was deleted.
            MessageBox.Show(
                "Log files cleared successfully.",
                "Logs Cleared",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to clear logs.\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    // Watch for theme changes
    partial void OnIsDarkModeChanged(bool value)
    {
        // Runs for every change, including during construction; only the file write is held back
        // while loading.
        ApplyTheme(value);
        if (!_isLoading) SaveSettingsToFile();
    }

    partial void OnSelectedAccentColorChanged(string value)
    {
        ApplyAccentColor(value);
        // Autosave failures are swallowed here, so a failed write leaves no message.
        if (!_isLoading) SaveSettingsToFile();
    }
}

/// <summary>
/// Serializable settings object for persistence.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Initializers match the view model's defaults, so a settings file lacking a property loads
    /// the same value a reset would give.
    /// </summary>
    public bool IsDarkMode { get; set; }
    public string? AccentColor { get; set; }
    public bool CreateBackupsBeforeClean { get; set; } = true;
    public bool ScanOnStartup { get; set; }
    public int BackupRetentionDays { get; set; } = 30;
    public bool ShowSystemComponents { get; set; }
    public bool ConfirmBeforeUninstall { get; set; } = true;
    public bool ScanForLeftoversAfterUninstall { get; set; } = true;
}
