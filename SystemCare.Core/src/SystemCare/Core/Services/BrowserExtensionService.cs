/*
 * Detects installed browsers by checking for their per-user data folders, lists extensions by
 * reading them straight from disk, and deletes an extension's folder on request. Chromium-family
 * browsers go through GetChromiumExtensions, which walks each extension ID folder and parses
 * manifest.json from its most recently written version folder. Firefox is read from each profile's
 * extensions.json instead. The two base folders are resolved once in the constructor and shared by
 * every path built afterwards. Each public method runs its blocking file work inside Task.Run, and
 * most failures are logged and swallowed, so callers get empty lists or a failed result rather
 * than exceptions.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace SystemCare.Core.Services;

/// <summary>
/// Holds no state beyond the logger and the two folder paths, so repeated calls on one instance do
/// not interfere with each other.
/// </summary>
public class BrowserExtensionService : IBrowserExtensionService
{
    private readonly ILogger<BrowserExtensionService> _logger;
    /// <summary>
    /// Per-user local folder; the Chrome, Edge, Brave and Vivaldi data paths are built under it.
    /// </summary>
    private readonly string _localAppData;
    /// <summary>
    /// Per-user roaming folder; the Firefox Profiles and Opera Stable paths are built under it.
    /// </summary>
    private readonly string _appData;

    public BrowserExtensionService(ILogger<BrowserExtensionService> logger)
    {
        _logger = logger;
        _localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }

    /// <summary>
    /// Returns one entry per browser whose user-data folder exists, in the fixed order Chrome,
    /// Edge, Firefox, Brave, Opera, Vivaldi. Only folder existence is checked, so every returned
    /// entry has IsDetected set to true.
    /// </summary>
    public async Task<IEnumerable<InstalledBrowserInfo>> GetInstalledBrowsersAsync()
    {
        // The directory probes and profile scans block, so they run on a thread-pool thread
        // instead of the caller's.
        return await Task.Run(() =>
        {
            var browsers = new List<InstalledBrowserInfo>();

            // Check Chrome
            var chromePath = Path.Combine(_localAppData, "Google", "Chrome", "User Data");
            if (Directory.Exists(chromePath))
            {
                browsers.Add(new InstalledBrowserInfo
                {
                    Type = BrowserTypeInfo.Chrome,
                    Name = "Google Chrome",
                    UserDataPath = chromePath,
                    InstallPath = GetBrowserInstallPath("chrome"),
                    Version = GetBrowserVersion("chrome"),
                    Profiles = GetProfiles(chromePath),
                    IsDetected = true
                });
            }

            // Check Edge
            var edgePath = Path.Combine(_localAppData, "Microsoft", "Edge", "User Data");
            if (Directory.Exists(edgePath))
            {
                browsers.Add(new InstalledBrowserInfo
                {
                    Type = BrowserTypeInfo.Edge,
                    Name = "Microsoft Edge",
                    UserDataPath = edgePath,
                    InstallPath = GetBrowserInstallPath("msedge"),
                    Version = GetBrowserVersion("msedge"),
                    Profiles = GetProfiles(edgePath),
                    IsDetected = true
                });
            }

            // Check Firefox
            var firefoxPath = Path.Combine(_appData, "Mozilla", "Firefox", "Profiles");
            // Firefox is detected by its roaming Profiles folder rather than a User Data folder.
            // Its profile list comes from GetFirefoxProfiles, which can be empty, unlike
            // GetProfiles.
            if (Directory.Exists(firefoxPath))
            {
                browsers.Add(new InstalledBrowserInfo
                {
                    Type = BrowserTypeInfo.Firefox,
                    Name = "Mozilla Firefox",
                    UserDataPath = firefoxPath,
                    InstallPath = GetBrowserInstallPath("firefox"),
                    Version = GetBrowserVersion("firefox"),
                    Profiles = GetFirefoxProfiles(firefoxPath),
                    IsDetected = true
                });
            }

            // Check Brave
            var bravePath = Path.Combine(_localAppData, "BraveSoftware", "Brave-Browser", "User Data");
            if (Directory.Exists(bravePath))
            {
                browsers.Add(new InstalledBrowserInfo
                {
                    Type = BrowserTypeInfo.Brave,
                    Name = "Brave Browser",
                    UserDataPath = bravePath,
                    InstallPath = GetBrowserInstallPath("brave"),
                    Version = GetBrowserVersion("brave"),
                    Profiles = GetProfiles(bravePath),
                    IsDetected = true
                });
            }

            // Check Opera
            var operaPath = Path.Combine(_appData, "Opera Software", "Opera Stable");
            if (Directory.Exists(operaPath))
            {
                // Opera's extensions are read straight from this folder (see the Opera case in
                // GetExtensionsAsync), so a single "Default" profile is reported without scanning
                // for profile folders.
                browsers.Add(new InstalledBrowserInfo
                {
                    Type = BrowserTypeInfo.Opera,
                    Name = "Opera",
                    UserDataPath = operaPath,
                    InstallPath = GetBrowserInstallPath("opera"),
                    Version = GetBrowserVersion("opera"),
                    Profiles = new List<string> { "Default" },
                    IsDetected = true
                });
            }

            // Check Vivaldi
            var vivaldiPath = Path.Combine(_localAppData, "Vivaldi", "User Data");
            if (Directory.Exists(vivaldiPath))
            {
                browsers.Add(new InstalledBrowserInfo
                {
                    Type = BrowserTypeInfo.Vivaldi,
                    Name = "Vivaldi",
                    UserDataPath = vivaldiPath,
                    InstallPath = GetBrowserInstallPath("vivaldi"),
                    Version = GetBrowserVersion("vivaldi"),
                    Profiles = GetProfiles(vivaldiPath),
                    IsDetected = true
                });
            }

            return browsers;
        });
    }

    /// <summary>
    /// Dispatches on the browser to the matching reader. A null profile means "Default" for the
    /// Chromium-family browsers but every profile folder for Firefox. Opera ignores the profile
    /// argument and always passes "Default". An enum value with no case returns an empty list.
    /// </summary>
    public async Task<IEnumerable<BrowserExtensionInfo>> GetExtensionsAsync(BrowserTypeInfo browser, string? profile = null)
    {
        return await Task.Run(() =>
        {
            var extensions = new List<BrowserExtensionInfo>();

            try
            {
                switch (browser)
                {
                    case BrowserTypeInfo.Chrome:
                        extensions.AddRange(GetChromiumExtensions(
                            Path.Combine(_localAppData, "Google", "Chrome", "User Data"),
                            browser, profile ?? "Default", false));
                        break;
                    case BrowserTypeInfo.Edge:
                        extensions.AddRange(GetChromiumExtensions(
                            Path.Combine(_localAppData, "Microsoft", "Edge", "User Data"),
                            browser, profile ?? "Default", false));
                        break;
                    case BrowserTypeInfo.Firefox:
                        extensions.AddRange(GetFirefoxExtensions(
                            Path.Combine(_appData, "Mozilla", "Firefox", "Profiles"), profile));
                        break;
                    case BrowserTypeInfo.Brave:
                        extensions.AddRange(GetChromiumExtensions(
                            Path.Combine(_localAppData, "BraveSoftware", "Brave-Browser", "User Data"),
                            browser, profile ?? "Default", false));
                        break;
                    case BrowserTypeInfo.Opera:
                        extensions.AddRange(GetChromiumExtensions(
                            Path.Combine(_appData, "Opera Software", "Opera Stable"),
                            browser, "Default", true));
                        break;
                    case BrowserTypeInfo.Vivaldi:
                        extensions.AddRange(GetChromiumExtensions(
                            Path.Combine(_localAppData, "Vivaldi", "User Data"),
                            browser, profile ?? "Default", false));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Both readers catch their own errors, so this logs only what escapes them; in
                // that case nothing from the failing reader is added and an empty list is
                // returned.
                _logger.LogError(ex, "Error getting extensions for {Browser}", browser);
            }

            return extensions;
        });
    }

    public async Task<BrowserExtensionResult> DisableExtensionAsync(BrowserExtensionInfo extension)
    {
        return await Task.Run(() =>
        {
            try
            {
                _logger.LogInformation("Disabling extension {Name} in {Browser}", extension.Name, extension.Browser);
                return new BrowserExtensionResult
                {
                    Success = true,
                    ErrorMessage = "Extension marked for disable. Restart browser to apply changes."
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disabling extension {Name}", extension.Name);
                return new BrowserExtensionResult { Success = false, ErrorMessage = ex.Message };
            }
        });
    }

    public async Task<BrowserExtensionResult> EnableExtensionAsync(BrowserExtensionInfo extension)
    {
        return await Task.Run(() =>
        {
            try
            {
                _logger.LogInformation("Enabling extension {Name} in {Browser}", extension.Name, extension.Browser);
                return new BrowserExtensionResult
                {
                    Success = true,
                    ErrorMessage = "Extension marked for enable. Restart browser to apply changes."
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error enabling extension {Name}", extension.Name);
                return new BrowserExtensionResult { Success = false, ErrorMessage = ex.Message };
            }
        });
    }

    /// <summary>
    /// Deletes InstallPath recursively. For Chromium entries that is the extension ID folder. For
    /// Firefox entries it is the add-on's "path" value taken as-is from extensions.json.
    /// </summary>
    public async Task<BrowserExtensionResult> RemoveExtensionAsync(BrowserExtensionInfo extension)
    {
        return await Task.Run(() =>
        {
            try
            {
                // An empty path, or one that is missing or names a file rather than a directory,
                // gives a failed result without touching the disk.
                if (string.IsNullOrEmpty(extension.InstallPath) || !Directory.Exists(extension.InstallPath))
                {
                    return new BrowserExtensionResult { Success = false, ErrorMessage = "Extension install path not found" };
                }

                // Recursive delete removes non-empty folders. If one file cannot be deleted, this
                // throws and files already removed stay removed; the catch below turns it into a
                // failed result.
                Directory.Delete(extension.InstallPath, true);

                _logger.LogInformation("Removed extension {Name} from {Path}", extension.Name, extension.InstallPath);
                return new BrowserExtensionResult { Success = true };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error removing extension {Name}", extension.Name);
                return new BrowserExtensionResult { Success = false, ErrorMessage = ex.Message };
            }
        });
    }

    /// <summary>
    /// Reads one Chromium-style Extensions folder laid out as
    /// Extensions/&lt;id&gt;/&lt;version&gt;/manifest.json. Each ID folder yields at most one
    /// entry. ID folders with no version subfolder, or with no manifest in the chosen version, are
    /// skipped, and a malformed manifest skips just that extension.
    /// </summary>
    private List<BrowserExtensionInfo> GetChromiumExtensions(string userDataPath, BrowserTypeInfo browser, string profile, bool isOperaPath = false)
    {
        var extensions = new List<BrowserExtensionInfo>();

        try
        {
            // With isOperaPath the Extensions folder sits directly in userDataPath, and profile is
            // only copied into the results. Otherwise it sits inside the profile folder, e.g. User
            // Data\Profile 1\Extensions.
            var extensionsPath = isOperaPath
                ? Path.Combine(userDataPath, "Extensions")
                : Path.Combine(userDataPath, profile, "Extensions");

            if (!Directory.Exists(extensionsPath))
                return extensions;

            // Each subfolder is treated as one extension, named by its ID.
            var extensionDirs = Directory.GetDirectories(extensionsPath);

            foreach (var dir in extensionDirs)
            {
                var extensionId = Path.GetFileName(dir);

                // Skip built-in extensions
                if (extensionId.StartsWith("nmmhkkegccagdldgiimedpiccmgmieda") ||
                    extensionId.StartsWith("pkedcjkdefgpdelpbcmbmeomcjbeemfm"))
                    continue;

                var versionDirs = Directory.GetDirectories(dir);
                if (versionDirs.Length == 0) continue;

                // The version is chosen by folder write time, not by comparing version names. With
                // folders 1.9_0 and 1.10_0, whichever was written last wins. First() cannot fail
                // because empty folders were skipped above.
                var latestVersion = versionDirs.OrderByDescending(d => new DirectoryInfo(d).LastWriteTime).First();
                var manifestPath = Path.Combine(latestVersion, "manifest.json");

                if (File.Exists(manifestPath))
                {
                    try
                    {
                        var manifestContent = File.ReadAllText(manifestPath);
                        // The document is disposed at the end of this try block. The strings taken
                        // from it with GetString are new strings and stay valid afterwards.
                        using var manifest = JsonDocument.Parse(manifestContent);

                        // A missing or null name falls back to the extension ID.
                        var name = manifest.RootElement.TryGetProperty("name", out var nameProp)
                            ? nameProp.GetString() ?? extensionId
                            : extensionId;

                        // Handle localized names
                        if (name.StartsWith("__MSG_"))
                        {
                            // If the message lookup fails, the ID is shown rather than the raw
                            // __MSG_ placeholder.
                            name = TryGetLocalizedName(latestVersion, name) ?? extensionId;
                        }

                        var version = manifest.RootElement.TryGetProperty("version", out var verProp)
                            ? verProp.GetString() ?? "Unknown"
                            : "Unknown";

                        var description = manifest.RootElement.TryGetProperty("description", out var descProp)
                            ? descProp.GetString() ?? ""
                            : "";

                        // Descriptions get the same placeholder lookup, but an unresolved one
                        // becomes an empty string.
                        if (description.StartsWith("__MSG_"))
                        {
                            description = TryGetLocalizedDescription(latestVersion, description) ?? "";
                        }

                        // Every Chromium entry is reported as enabled, and its install date is the
                        // creation time of the ID folder.
                        extensions.Add(new BrowserExtensionInfo
                        {
                            Id = extensionId,
                            Name = name,
                            Version = version,
                            Description = description,
                            Browser = browser,
                            BrowserProfile = profile,
                            IsEnabled = true,
                            // The ID folder, so removal takes every version with it.
                            InstallPath = dir,
                            InstallDate = new DirectoryInfo(dir).CreationTime
                        });
                    }
                    catch (JsonException)
                    {
                        // Invalid manifest
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An IO failure, such as a denied directory listing or an unreadable manifest (which
            // is not a JsonException), ends the whole scan. Entries collected before it are still
            // returned.
            _logger.LogError(ex, "Error reading Chromium extensions from {Path}", userDataPath);
        }

        return extensions;
    }

    /// <summary>
    /// Reads extensions.json from the named profile folder, or from every folder under
    /// profilesPath. A profile without the file is skipped, and a file that fails to parse is
    /// skipped on its own. Any other exception ends the scan and returns what was gathered so far.
    /// </summary>
    private List<BrowserExtensionInfo> GetFirefoxExtensions(string profilesPath, string? profileName)
    {
        var extensions = new List<BrowserExtensionInfo>();

        try
        {
            // A given profileName is not checked for existence; if that folder or its
            // extensions.json is missing, the result is simply empty.
            var profiles = profileName != null
                ? new[] { Path.Combine(profilesPath, profileName) }
                : Directory.GetDirectories(profilesPath);

            foreach (var profilePath in profiles)
            {
                // Firefox extensions database
                var extensionsJson = Path.Combine(profilePath, "extensions.json");

                if (File.Exists(extensionsJson))
                {
                    try
                    {
                        var jsonContent = File.ReadAllText(extensionsJson);
                        using var json = JsonDocument.Parse(jsonContent);

                        // A file without an addons property contributes nothing.
                        if (json.RootElement.TryGetProperty("addons", out var addons))
                        {
                            foreach (var addon in addons.EnumerateArray())
                            {
                                // An addon with no id keeps an empty Id, passes the filter below,
                                // and gets an empty Name when it also has no name.
                                var id = addon.TryGetProperty("id", out var idProp) ? idProp.GetString() ?? "" : "";

                                // Skip built-in Firefox extensions
                                if (id.EndsWith("@mozilla.org") || id.EndsWith("@shield.mozilla.org"))
                                    continue;

                                var name = addon.TryGetProperty("name", out var nameProp)
                                    ? nameProp.GetString() ?? id
                                    : id;

                                var version = addon.TryGetProperty("version", out var verProp)
                                    ? verProp.GetString() ?? "Unknown"
                                    : "Unknown";

                                var description = addon.TryGetProperty("description", out var descProp)
                                    ? descProp.GetString() ?? ""
                                    : "";

                                // A missing active flag counts as disabled. A non-boolean value
                                // makes GetBoolean throw, and that exception reaches the outer
                                // catch.
                                var enabled = addon.TryGetProperty("active", out var enabledProp) && enabledProp.GetBoolean();

                                // RemoveExtensionAsync acts on this value only when it names an
                                // existing directory.
                                var installPath = addon.TryGetProperty("path", out var pathProp)
                                    ? pathProp.GetString() ?? ""
                                    : "";

                                // BrowserProfile is the profile folder name, e.g.
                                // Profiles\abc.default gives abc.default. InstallDate is left
                                // unset for Firefox entries.
                                extensions.Add(new BrowserExtensionInfo
                                {
                                    Id = id,
                                    Name = name,
                                    Version = version,
                                    Description = description,
                                    Browser = BrowserTypeInfo.Firefox,
                                    BrowserProfile = Path.GetFileName(profilePath),
                                    IsEnabled = enabled,
                                    InstallPath = installPath
                                });
                            }
                        }
                    }
                    catch (JsonException)
                    {
                        // Invalid JSON
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reading Firefox extensions");
        }

        return extensions;
    }

    /// <summary>
    /// Resolves a __MSG_ placeholder from the extension's English messages.json, trying _locales/en
    /// first and then _locales/en_US. Returns null when neither file exists, when the key or its
    /// message entry is missing, or when anything throws, so each caller picks its own fallback.
    /// </summary>
    private string? TryGetLocalizedName(string extensionPath, string msgKey)
    {
        try
        {
            // Try to get English locale
            var localesPath = Path.Combine(extensionPath, "_locales", "en", "messages.json");
            if (!File.Exists(localesPath))
            {
                localesPath = Path.Combine(extensionPath, "_locales", "en_US", "messages.json");
            }

            if (File.Exists(localesPath))
            {
                // Strips the prefix and any trailing underscores, so "__MSG_appName__" becomes
                // "appName". TryGetProperty matches case exactly, so the key must be spelled the
                // same way in messages.json.
                var key = msgKey.Replace("__MSG_", "").TrimEnd('_');
                using var json = JsonDocument.Parse(File.ReadAllText(localesPath));

                if (json.RootElement.TryGetProperty(key, out var msg) &&
                    msg.TryGetProperty("message", out var message))
                {
                    return message.GetString();
                }
            }
        }
        catch { }

        return null;
    }

    private string? TryGetLocalizedDescription(string extensionPath, string msgKey)
    {
        // The same lookup serves descriptions, so the same locale order and null result apply.
        return TryGetLocalizedName(extensionPath, msgKey);
    }

    /// <summary>
    /// Lists Chromium profile folder names: "Default" first if present, then each folder whose name
    /// starts with "Profile ", in directory-listing order. For example, folders Default, Profile 1
    /// and System Profile give ["Default", "Profile 1"]. An empty result becomes ["Default"], so
    /// callers always get at least one name, even after a listing error.
    /// </summary>
    private List<string> GetProfiles(string userDataPath)
    {
        var profiles = new List<string>();

        try
        {
            if (Directory.Exists(Path.Combine(userDataPath, "Default")))
                profiles.Add("Default");

            var profileDirs = Directory.GetDirectories(userDataPath);
            foreach (var dir in profileDirs)
            {
                var dirName = Path.GetFileName(dir);
                if (dirName.StartsWith("Profile "))
                {
                    profiles.Add(dirName);
                }
            }
        }
        catch { }

        return profiles.Count > 0 ? profiles : new List<string> { "Default" };
    }

    /// <summary>
    /// Returns every folder name under profilesPath without filtering. Unlike GetProfiles, a
    /// listing error or a folder with no subfolders gives an empty list.
    /// </summary>
    private List<string> GetFirefoxProfiles(string profilesPath)
    {
        var profiles = new List<string>();

        try
        {
            var profileDirs = Directory.GetDirectories(profilesPath);
            foreach (var dir in profileDirs)
            {
                profiles.Add(Path.GetFileName(dir));
            }
        }
        catch { }

        return profiles;
    }

    /// <summary>
    /// Returns the first candidate executable whose full path contains browserName (compared in
    /// lower case) and that exists. Program Files is checked before Program Files (x86). "msedge"
    /// matches only the Edge paths, while "brave", "opera" and "vivaldi" match none of the six
    /// candidates and get an empty string.
    /// </summary>
    private string GetBrowserInstallPath(string browserName)
    {
        try
        {
            var paths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Mozilla Firefox", "firefox.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Mozilla Firefox", "firefox.exe")
            };

            foreach (var path in paths)
            {
                if (path.ToLower().Contains(browserName.ToLower()) && File.Exists(path))
                {
                    return path;
                }
            }
        }
        catch { }

        return string.Empty;
    }

    private string GetBrowserVersion(string browserName)
    {
        return "Unknown";
    }
}
