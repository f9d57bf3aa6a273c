namespace SystemCare.Core.Helpers;

/// <summary>
/// File and folder operations that report failure as false instead of throwing.
/// </summary>
public static class FileSystemHelper
{
    public static bool FileExists(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    /// <summary>
    /// Copies a file, creating the destination folder and overwriting an existing copy.
    /// </summary>
    public static bool SafeCopyFile(string sourcePath, string destinationPath)
    {
        try
        {
            var folder = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);

            File.Copy(sourcePath, destinationPath, true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A file that is already gone counts as deleted.
    /// </summary>
    public static bool SafeDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
            return !File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A folder that is already gone counts as deleted.
    /// </summary>
    public static bool SafeDeleteDirectory(string path, bool recursive = false)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
            return !Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sums the sizes of every file below the folder; what cannot be read is left out.
    /// </summary>
    public static long GetDirectorySize(string path)
    {
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            return new DirectoryInfo(path).EnumerateFiles("*", options).Sum(f => f.Length);
        }
        catch
        {
            return 0;
        }
    }
}
