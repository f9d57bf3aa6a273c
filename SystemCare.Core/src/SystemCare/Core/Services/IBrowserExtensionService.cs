/*
 * Declares how installed browsers and their extensions are listed, and how a single extension is
 * disabled, enabled or removed. Each of those three changes takes a BrowserExtensionInfo and
 * returns a BrowserExtensionResult.
 */
using System.Collections.Generic;
using System.Text.Json;
using SystemCare.Core.Helpers;

namespace SystemCare.Core.Services;

/// <summary>
/// Interface for browser extension management operations.
/// </summary>
public interface IBrowserExtensionService
{
    Task<IEnumerable<InstalledBrowserInfo>> GetInstalledBrowsersAsync();
    Task<IEnumerable<BrowserExtensionInfo>> GetExtensionsAsync(BrowserTypeInfo browser, string? profile = null);
    Task<BrowserExtensionResult> DisableExtensionAsync(BrowserExtensionInfo extension);
    Task<BrowserExtensionResult> EnableExtensionAsync(BrowserExtensionInfo extension);
    Task<BrowserExtensionResult> RemoveExtensionAsync(BrowserExtensionInfo extension);
}

/// <summary>
/// Browser type enumeration.
/// </summary>
public enum BrowserTypeInfo
{
    /// <summary>
    /// Six browsers that GetExtensionsAsync can be asked about.
    /// </summary>
    Chrome,
    Edge,
    Firefox,
    Opera,
    Brave,
    Vivaldi
}
