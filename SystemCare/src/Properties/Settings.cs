using System.Configuration;

namespace SystemCare.Properties;

/// <summary>The user settings of the older classes, kept in the user's user.config.</summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>Whether the tray icon still shows its start-up balloon; IconView clears it after the first.</summary>
    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool TrayAlert
    {
        get { return (bool)this["TrayAlert"]; }
        set { this["TrayAlert"] = value; }
    }
}
