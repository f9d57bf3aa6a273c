using System.Drawing;

namespace SystemCare;

/// <summary>The older classes' resources, embedded in the assembly.</summary>
internal static class Resource1
{
    /// <summary>The tray icon (a blank placeholder), from Resources/AppIcon.ico.</summary>
    internal static Icon AppIcon => new Icon(typeof(Resource1).Assembly.GetManifestResourceStream("SystemCare.AppIcon.ico")!);
}
