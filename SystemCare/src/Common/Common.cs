using System.IO;

namespace SystemCare.Common;

public static class Const
{
    /// <summary>
    /// The folder of the older classes' data (the database, SmartAttribs.xml, disabled startup
    /// files), ending with a separator: %LocalAppData%\SystemCare\.
    /// </summary>
    public static readonly string DataPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SystemCare") + Path.DirectorySeparatorChar;
}

public static class Utils
{
    /// <summary>
    /// A byte count in the largest binary unit it reaches, with at most one decimal: 1536 gives
    /// "1.5 KB", 500107862016 gives "465.8 GB".
    /// </summary>
    public static string getSizeText(long size)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = size;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString("0.#") + " " + units[unit];
    }
}
