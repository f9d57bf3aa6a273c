/*
 * Tests BrowserExtensionService against extension folders it writes into the real Chrome and
 * Firefox profile locations of the current user. Chrome extensions are laid out as
 * Extensions/<id>/<version> folders, each holding a manifest.json and, optionally, locale
 * messages. A Firefox profile gets an extensions.json listing its add-ons. Each test finds its own
 * extension by a GUID id or profile name, so other extensions already present do not affect the
 * assertions.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SystemCare.Core.Services;
using Xunit;

namespace SystemCare.Tests.BrowserExtensions;

public class BrowserExtensionServiceTests
{
    /// <summary>
    /// Chrome's user data folder under LocalApplicationData, where the service is expected to
    /// report Chrome's profiles.
    /// </summary>
    private static readonly string ChromeData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");

    /// <summary>
    /// NullLogger discards whatever the service logs.
    /// </summary>
    private readonly BrowserExtensionService _service = new(NullLogger<BrowserExtensionService>.Instance);

    /// <summary>Installs a Chrome extension with the given manifest in the Default profile and returns its id.</summary>
    private static string InstallChromeExtension(string manifest, string? locale = null, string? messages = null)
    {
        var id = Guid.NewGuid().ToString("N");
        // The version folder "1.0_0" sits under the id folder, matching Chrome's
        // Extensions/<id>/<version> layout.
        var version = Directory.CreateDirectory(Path.Combine(ChromeData, "Default", "Extensions", id, "1.0_0")).FullName;
        File.WriteAllText(Path.Combine(version, "manifest.json"), manifest);
        if (locale != null)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(version, "_locales", locale)).FullName, "messages.json"), messages);
        return id;
    }

    [Fact]
    public async Task Chrome_is_detected_its_extensions_listed_and_one_removed()
    {
        var id = InstallChromeExtension("""{ "name": "Tab Saver", "version": "2.1", "description": "Saves tabs" }""");

        // The extension folder written above gives Chrome a Default profile, so Chrome is expected
        // to be found at ChromeData with that profile.
        var chrome = Assert.Single(await _service.GetInstalledBrowsersAsync(), b => b.Type == BrowserTypeInfo.Chrome);
        Assert.Equal(ChromeData, chrome.UserDataPath);
        Assert.Contains("Default", chrome.Profiles);
        var extension = Assert.Single(await _service.GetExtensionsAsync(BrowserTypeInfo.Chrome), e => e.Id == id);
        Assert.Equal(("Tab Saver", "2.1", "Saves tabs", "Default"), (extension.Name, extension.Version, extension.Description, extension.BrowserProfile));

        // Only Id, Name, Browser and InstallPath are copied, which shows that removal needs no
        // other field of the listed extension.
        var removed = await _service.RemoveExtensionAsync(new BrowserExtensionInfo
        {
            Id = extension.Id, Name = extension.Name, Browser = extension.Browser, InstallPath = extension.InstallPath
        });

        Assert.True(removed.Success, removed.ErrorMessage);
        Assert.False(Directory.Exists(extension.InstallPath));
        Assert.DoesNotContain(await _service.GetExtensionsAsync(BrowserTypeInfo.Chrome), e => e.Id == id);
    }

    [Fact]
    public async Task Removing_a_chrome_extension_removes_its_id_folder_with_every_version()
    {
        var id = InstallChromeExtension("""{ "name": "Tab Saver", "version": "2.1" }""");
        var idFolder = Path.Combine(ChromeData, "Default", "Extensions", id);
        // A second version folder, 0.9_0, is added under the same id.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(idFolder, "0.9_0")).FullName, "manifest.json"), """{ "name": "Tab Saver", "version": "0.9" }""");
        var extension = Assert.Single(await _service.GetExtensionsAsync(BrowserTypeInfo.Chrome), e => e.Id == id);

        Assert.True((await _service.RemoveExtensionAsync(extension)).Success);

        // The whole id folder must go, not just the version folder that was listed as InstallPath.
        Assert.False(Directory.Exists(idFolder));
        Assert.DoesNotContain(await _service.GetExtensionsAsync(BrowserTypeInfo.Chrome), e => e.Id == id);
    }

    [Fact]
    public async Task Firefox_extensions_come_from_each_profiles_database_without_the_built_in_ones()
    {
        var profile = Guid.NewGuid().ToString("N");
        // Firefox profiles live under the roaming AppData folder. The profile's folder name is
        // what comes back as BrowserProfile.
        var profilePath = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles", profile)).FullName;
        var addonPath = TestEnvironment.NewFolder("addon");
        // The $$ raw string makes {{ }} the interpolation marks, so the single braces stay literal
        // JSON. The mozilla.org add-on stands for a built-in one that must be left out. "active":
        // false maps to IsEnabled false, and "path" maps to InstallPath.
        File.WriteAllText(Path.Combine(profilePath, "extensions.json"), $$"""
            { "addons": [
                { "id": "blocker@example.org", "name": "Blocker", "version": "3.0", "active": false, "path": "{{addonPath}}" },
                { "id": "screenshots@mozilla.org", "name": "Screenshots", "version": "1.0", "active": true } ] }
            """);

        var extensions = (await _service.GetExtensionsAsync(BrowserTypeInfo.Firefox)).Where(e => e.BrowserProfile == profile).ToList();

        var blocker = Assert.Single(extensions);
        Assert.Equal(("blocker@example.org", "Blocker", "3.0", false, addonPath),
            (blocker.Id, blocker.Name, blocker.Version, blocker.IsEnabled, blocker.InstallPath));
        Assert.True((await _service.RemoveExtensionAsync(blocker)).Success);
        // For Firefox, removal deletes the folder named by the add-on's path entry.
        Assert.False(Directory.Exists(addonPath));
    }

    [Theory]
    [InlineData("en")]
    [InlineData("en_US")]
    public async Task A_message_name_resolves_from_the_english_locale_file(string locale)
    {
        // The __MSG_appName__ and __MSG_appDesc__ placeholders must resolve from the "en" or
        // "en_US" messages file. With no "version" in the manifest, the version reads "Unknown".
        var id = InstallChromeExtension("""{ "name": "__MSG_appName__", "description": "__MSG_appDesc__" }""", locale,
            """{ "appName": { "message": "Password Keeper" }, "appDesc": { "message": "Keeps passwords" } }""");

        var extension = Assert.Single(await _service.GetExtensionsAsync(BrowserTypeInfo.Chrome), e => e.Id == id);

        Assert.Equal(("Password Keeper", "Keeps passwords", "Unknown"), (extension.Name, extension.Description, extension.Version));
    }

    [Fact]
    public async Task Removing_an_extension_whose_folder_is_gone_fails_with_a_message()
    {
        // No Id or Browser is set; the install path names a folder that was never created.
        var result = await _service.RemoveExtensionAsync(new BrowserExtensionInfo
        {
            Name = "Gone", InstallPath = Path.Combine(TestEnvironment.NewFolder("gone"), "missing")
        });

        Assert.False(result.Success);
        // The exact error text is part of the expected result.
        Assert.Equal("Extension install path not found", result.ErrorMessage);
    }
}
