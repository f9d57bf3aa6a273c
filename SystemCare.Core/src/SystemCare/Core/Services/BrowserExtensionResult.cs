/*
 * Minimal outcome of a browser extension operation: success plus optional error.
 */
namespace SystemCare.Core.Services;

// ==================== RESULT CLASSES ====================

public class BrowserExtensionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
