/*
 * Lists, enables, disables and deletes programs that start with Windows, and lists and toggles
 * scheduled tasks. Startup items come from the Run and RunOnce registry keys of both hives and
 * from the per-user and all-users startup folders. Each item gets a string Id that the enable and
 * delete methods later parse back into a hive, key path and value name, or into a file path after
 * a "folder:" prefix. Enabled state for registry items lives in Explorer's StartupApproved keys,
 * and StartupApprovedPath maps each Run key to one of them so reading and writing use the same
 * location. Scheduled tasks are read and changed by running schtasks.exe and parsing its CSV
 * output; each public method does its work inside Task.Run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;
using SystemCare.Core.Helpers;

namespace SystemCare.Core.Services
{
    /// <summary>
    /// Service for managing Windows startup items and scheduled tasks.
    /// </summary>
    public class StartupManagerService : IStartupManagerService
    {
        private static readonly ILogger Logger = Serilog.Log.ForContext<StartupManagerService>();

        /// <summary>
        /// Each Run key to scan, with the hive it is opened under and the location type reported
        /// for its items. The location type depends only on the hive, so a RunOnce item reports the
        /// same type as a Run item, and only the Location string keeps the exact key. The same
        /// table also drives the StartupApproved pass, which makes one approval-key lookup per
        /// entry.
        /// </summary>
        private static readonly (string path, RegistryHive hive, StartupLocation location)[] StartupRegistryPaths = new[]
        {
            (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RegistryHive.CurrentUser, StartupLocation.RegistryCurrentUser),
            (@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", RegistryHive.CurrentUser, StartupLocation.RegistryCurrentUser),
            (@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RegistryHive.LocalMachine, StartupLocation.RegistryLocalMachine),
            (@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", RegistryHive.LocalMachine, StartupLocation.RegistryLocalMachine),
            (@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", RegistryHive.LocalMachine, StartupLocation.RegistryLocalMachine),
        };

        /// <summary>
        /// Builds the list in three passes that must run in this order: registry values, then
        /// startup folder files, then StartupApproved states, which can only update registry items
        /// the first pass already added. Cancellation is checked before each registry key and
        /// folder, outside the per-key try blocks, so it ends the whole call instead of being
        /// logged. A key or folder that fails to read is logged and skipped.
        /// </summary>
        public async Task<IEnumerable<StartupItem>> GetStartupItemsAsync(CancellationToken cancellationToken = default)
        {
            var items = new List<StartupItem>();

            await Task.Run(() =>
            {
                // Registry startup items
                foreach (var (path, hive, location) in StartupRegistryPaths)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                        using var key = baseKey.OpenSubKey(path);
                        // A key that does not exist in this hive is skipped without logging.
                        if (key == null) continue;

                        foreach (var valueName in key.GetValueNames())
                        {
                            // The unnamed default value and values with empty data are not treated
                            // as startup entries.
                            if (string.IsNullOrWhiteSpace(valueName)) continue;
                            var value = key.GetValue(valueName)?.ToString();
                            if (string.IsNullOrWhiteSpace(value)) continue;

                            var filePath = ExtractFilePath(value);
                            var fileExists = FileSystemHelper.FileExists(filePath);

                            // The Id joins the hive enum name, key path and value name with ':',
                            // for example
                            // CurrentUser:SOFTWARE\Microsoft\Windows\CurrentVersion\Run:MyApp.
                            // None of the key paths contain ':', so splitting into at most three
                            // parts restores all three. IsEnabled starts true and may be
                            // overwritten by the StartupApproved pass.
                            items.Add(new StartupItem
                            {
                                Id = $"{hive}:{path}:{valueName}",
                                Name = valueName,
                                Command = value,
                                Location = $@"{(hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM")}\{path}",
                                LocationType = location,
                                Publisher = GetFilePublisher(filePath),
                                IsEnabled = true,
                                Impact = EstimateImpact(value),
                                FilePath = filePath,
                                FileExists = fileExists,
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Error reading startup registry: {Path}", path);
                    }
                }

                // Startup folder items
                var startupFolders = new[]
                {
                    (Environment.GetFolderPath(Environment.SpecialFolder.Startup), StartupLocation.StartupFolder),
                    (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), StartupLocation.StartupFolderAllUsers),
                };

                foreach (var (folderPath, location) in startupFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A special folder that is missing or resolves to an empty path is skipped.
                    if (!Directory.Exists(folderPath)) continue;

                    try
                    {
                        var files = Directory.GetFiles(folderPath);
                        foreach (var file in files)
                        {
                            // A disabled item is the file renamed with a ".disabled" suffix; its Id
                            // and name keep the enabled file name that SetStartupItemEnabledAsync expects.
                            var isDisabled = file.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);
                            // Example: App.lnk.disabled gives App.lnk, so the extension filter
                            // below still sees .lnk and the Id becomes folder: followed by the
                            // full App.lnk path.
                            var enabledFile = isDisabled ? file[..^".disabled".Length] : file;
                            var ext = Path.GetExtension(enabledFile).ToLowerInvariant();
                            // Only shortcut, executable and batch files count; any other file in
                            // the folder, such as desktop.ini, is ignored.
                            if (ext is not (".lnk" or ".exe" or ".bat" or ".cmd")) continue;

                            // Command and FilePath hold the file as it is on disk, including any
                            // .disabled suffix, while Id and Name use the enabled name. Impact is
                            // not estimated for folder items and is fixed at Medium.
                            items.Add(new StartupItem
                            {
                                Id = $"folder:{enabledFile}",
                                Name = Path.GetFileNameWithoutExtension(enabledFile),
                                Command = file,
                                Location = folderPath,
                                LocationType = location,
                                Publisher = GetFilePublisher(file),
                                IsEnabled = !isDisabled,
                                Impact = StartupImpact.Medium,
                                FilePath = file,
                                FileExists = File.Exists(file),
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Error reading startup folder: {Folder}", folderPath);
                    }
                }

                // Check disabled items in StartupApproved: each Run key's approval states are read
                // from the key of the same hive that SetStartupItemEnabledAsync writes for it.
                foreach (var (path, hive, _) in StartupRegistryPaths)
                {
                    try
                    {
                        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                        using var key = baseKey.OpenSubKey(StartupApprovedPath(path));

                        if (key != null)
                        {
                            foreach (var valueName in key.GetValueNames())
                            {
                                // Only binary values are read; a value of another kind becomes
                                // null and is skipped, as is an empty array.
                                var data = key.GetValue(valueName) as byte[];
                                if (data == null || data.Length < 1) continue;

                                // Any first byte other than 0x02 counts as disabled, not only the
                                // 0x03 that SetStartupItemEnabledAsync writes.
                                var isEnabled = data[0] == 0x02; // 0x02 = enabled
                                // The match is by Id, so only the item of this hive and Run key is
                                // updated.
                                var item = items.FirstOrDefault(i => i.Id == $"{hive}:{path}:{valueName}");
                                // An approval value with no matching Run value, such as one left
                                // behind after the Run value was deleted, changes nothing.
                                if (item != null)
                                {
                                    item.IsEnabled = isEnabled;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Error reading disabled startup items");
                    }
                }
            }, cancellationToken);

            // OrderBy is lazy, so the sort runs when the caller enumerates the result, over the
            // list that is already complete.
            return items.OrderBy(i => i.Name);
        }

        /// <summary>
        /// Returns true when a file was renamed or an approval value was written, and false for a
        /// malformed Id, a missing file or any caught error. A registry item is toggled without
        /// touching its Run value: only the StartupApproved entry in the same hive changes, and
        /// that is where GetStartupItemsAsync reads the state back.
        /// </summary>
        public async Task<bool> SetStartupItemEnabledAsync(string itemId, bool enabled, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                try
                {
                    // Parse item ID (format: hive:path:valueName)
                    var parts = itemId.Split(':', 3);
                    // Folder Ids pass this check even though their Windows path also contains ':',
                    // because they are handled by file path below and never use parts.
                    if (parts.Length < 3 && !itemId.StartsWith("folder:"))
                        return false;

                    if (itemId.StartsWith("folder:"))
                    {
                        // Folder startup item - rename file
                        var filePath = itemId[7..];

                        // Taking the Id from index 7 strips the folder: prefix. Enabling moves
                        // App.lnk.disabled back to App.lnk, and disabling does the reverse. A call
                        // that finds nothing to move, such as disabling an item that is already
                        // disabled, returns false.
                        var targetPath = filePath + ".disabled";
                        if (enabled && File.Exists(targetPath))
                        {
                            File.Move(targetPath, filePath);
                            return true;
                        }

                        if (!enabled && File.Exists(filePath))
                        {
                            File.Move(filePath, targetPath);
                            return true;
                        }
                        return false;
                    }

                    // Registry startup item
                    var hive = parts[0].Equals("LocalMachine", StringComparison.OrdinalIgnoreCase) ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
                    // parts[1] is the Run key path and is used only to choose the StartupApproved
                    // subkey. The hive on the line above is CurrentUser for any first part other
                    // than LocalMachine, compared without case.
                    var keyPath = parts[1];
                    // The Id is split into three parts at most, so a value name that contains ':'
                    // stays whole in the last part.
                    var valueName = parts[^1];

                    // Write to StartupApproved
                    var startupApprovedPath = StartupApprovedPath(keyPath);

                    using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                    // CreateSubKey opens the approval key for writing, and creates it if it does
                    // not yet exist.
                    using var approvedKey = baseKey.CreateSubKey(startupApprovedPath, true);
                    if (approvedKey == null) return false;

                    // StartupApproved data: first byte: 0x02=enabled, 0x03=disabled
                    var data = new byte[12];
                    // Layout of the 12 bytes: the state byte, three zero bytes, then the current
                    // UTC time as an 8-byte FILETIME that BitConverter writes at offsets 4 to 11.
                    data[0] = (byte)(enabled ? 0x02 : 0x03);
                    BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
                    approvedKey.SetValue(valueName, data, RegistryValueKind.Binary);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error setting startup item enabled: {Id}", itemId);
                    return false;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Removes the startup entry itself rather than disabling it. For a folder Id the enabled
        /// file is tried first and then its .disabled twin, so the item is deleted in either state.
        /// </summary>
        public async Task<bool> DeleteStartupItemAsync(string itemId, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (itemId.StartsWith("folder:"))
                    {
                        var filePath = itemId[7..];
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                            return true;
                        }
                        var disabledPath = filePath + ".disabled";
                        if (File.Exists(disabledPath))
                        {
                            File.Delete(disabledPath);
                            return true;
                        }
                        return false;
                    }

                    var parts = itemId.Split(':', 3, StringSplitOptions.None);
                    if (parts.Length < 3) return false;

                    // Only the exact text CurrentUser selects the current-user hive; any other
                    // first part opens LocalMachine.
                    var hive = parts[0] == "CurrentUser" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                    var keyPath = parts[1];
                    // parts[2] is taken as the value name; the Id is split into three parts at most,
                    // so a value name containing ':' stays whole.
                    var valueName = parts[2];

                    using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                    // The Run key is opened writable. For LocalMachine this can throw without
                    // administrator rights, and the exception is caught and logged, giving false.
                    using var key = baseKey.OpenSubKey(keyPath, true);
                    if (key == null) return false;
                    // Passing false means a value that is already gone raises no error, so the
                    // call still returns true.
                    key.DeleteValue(valueName, false);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error deleting startup item: {Id}", itemId);
                    return false;
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Runs schtasks.exe with verbose CSV output, finds the columns it needs by header name,
        /// and returns at most 200 non-system tasks sorted by leaf name. Any exception while
        /// reading rows, including a cancellation thrown there, is caught and logged. The tasks
        /// parsed before it are still returned, which may be none.
        /// </summary>
        public async Task<IEnumerable<ScheduledTaskItem>> GetScheduledTasksAsync(CancellationToken cancellationToken = default)
        {
            var tasks = new List<ScheduledTaskItem>();

            await Task.Run(() =>
            {
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "schtasks.exe",
                        Arguments = "/query /fo csv /v",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                    };

                    using var process = Process.Start(psi);
                    if (process == null) return;

                    // The whole output is read before waiting, so the child process cannot stall
                    // on a full output pipe. The 30-second wait therefore only bounds the time
                    // after the output has ended.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(30000);

                    // Splitting on '\n' leaves a trailing '\r' on each line; ParseCsvLine trims it
                    // from the last field.
                    var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // Output with only a header row, or with no lines at all, gives an empty list.
                    if (lines.Length < 2) return;

                    var headers = ParseCsvLine(lines[0]);
                    // The header names are matched exactly. Localized schtasks output translates
                    // them but keeps the columns in the English order, so a header that is not
                    // found falls back to its English column.
                    int Column(string header, int englishIndex) => Array.IndexOf(headers, header) is var index and >= 0 ? index : englishIndex;
                    // Example: if TaskName is found at position 1 of the header row, nameIndex is
                    // 1. If a localized header is not found, the fallback index 1 is used instead.
                    var nameIndex = Column("TaskName", 1);
                    var statusIndex = Column("Status", 3);
                    var nextRunIndex = Column("Next Run Time", 2);
                    var lastRunIndex = Column("Last Run Time", 5);
                    var authorIndex = Column("Author", 7);

                    // The cap counts only tasks that are kept, so skipped system tasks do not use
                    // it up.
                    for (int i = 1; i < lines.Length && tasks.Count < 200; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // schtasks repeats the header row before the tasks of each folder.
                        if (lines[i] == lines[0]) continue;
                        var cols = ParseCsvLine(lines[i]);
                        // Rows shorter than the name column are skipped.
                        if (cols.Length <= nameIndex) continue;

                        var name = cols[nameIndex];
                        // Skip Microsoft system tasks to keep the list manageable
                        if (name.StartsWith(@"\Microsoft\Windows\") || name.Contains("MicrosoftEdge") || string.IsNullOrWhiteSpace(name))
                            continue;

                        // The length checks keep a short row from throwing; a missing column gives
                        // an empty string, or a null date for the run times.
                        var status = statusIndex >= 0 && cols.Length > statusIndex ? cols[statusIndex] : "";
                        // Name is the last segment of the task path, for example Updater for
                        // \Vendor\Updater. IsEnabled compares the status text exactly, while
                        // ParseTaskState ignores case.
                        tasks.Add(new ScheduledTaskItem
                        {
                            Name = Path.GetFileName(name),
                            Path = name,
                            Author = authorIndex >= 0 && cols.Length > authorIndex ? cols[authorIndex] : "",
                            IsEnabled = status != "Disabled",
                            State = ParseTaskState(status),
                            NextRunTime = TryParseDateTime(nextRunIndex >= 0 && cols.Length > nextRunIndex ? cols[nextRunIndex] : null),
                            LastRunTime = TryParseDateTime(lastRunIndex >= 0 && cols.Length > lastRunIndex ? cols[lastRunIndex] : null),
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error getting scheduled tasks");
                }
            }, cancellationToken);

            return tasks.OrderBy(t => t.Name);
        }

        /// <summary>
        /// Runs schtasks /change /tn with the task path and /enable or /disable, and reports
        /// success only when the process exits with code 0. Each argument goes into ArgumentList,
        /// so a task path with spaces is passed as a single argument. If the process has not exited
        /// within ten seconds, reading ExitCode throws, which is caught and gives false. A null
        /// process also gives false, because null does not equal 0.
        /// </summary>
        public async Task<bool> SetScheduledTaskEnabledAsync(string taskPath, bool enabled, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() =>
            {
                try
                {
                    var args = enabled ? "/enable" : "/disable";
                    var psi = new ProcessStartInfo
                    {
                        FileName = "schtasks.exe",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    };
                    psi.ArgumentList.Add("/change");
                    psi.ArgumentList.Add("/tn");
                    psi.ArgumentList.Add(taskPath ?? string.Empty);
                    psi.ArgumentList.Add(args);

                    using var process = Process.Start(psi);
                    process?.WaitForExit(10000);
                    return process?.ExitCode == 0;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error setting scheduled task enabled: {Path}", taskPath);
                    return false;
                }
            }, cancellationToken);
        }

        // -------------------------
        // Private Helpers
        // -------------------------

        // The StartupApproved key that holds the enabled state of a Run key's items; items of the
        // 32-bit WOW6432Node Run key keep their state under Run32.
        private static string StartupApprovedPath(string keyPath)
        {
            // Example: a RunOnce key maps to StartupApproved\RunOnce,
            // SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run maps to
            // StartupApproved\Run32, and the plain Run key maps to StartupApproved\Run. RunOnce is
            // tested first, so a path containing both markers maps to RunOnce.
            return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\"
                + (keyPath.Contains("RunOnce", StringComparison.OrdinalIgnoreCase) ? "RunOnce"
                    : keyPath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase) ? "Run32" : "Run");
        }

        /// <summary>
        /// Returns the executable path inside a startup command after expanding environment
        /// variables, or an empty string for a blank command. A quoted command returns the text
        /// between the first two quotes, so "C:\Program Files\App\app.exe" /min gives C:\Program
        /// Files\App\app.exe. A command with an opening quote but no closing one falls through to
        /// the unquoted handling.
        /// </summary>
        private string ExtractFilePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return string.Empty;
            var expanded = Environment.ExpandEnvironmentVariables(command);

            // Handle quoted paths: "C:\path\to\file.exe" args
            if (expanded.StartsWith('"'))
            {
                var endQuote = expanded.IndexOf('"', 1);
                if (endQuote > 0) return expanded[1..endQuote];
            }

            // Handle unquoted path with args
            // The path ends at the first space after an existing file; without one the whole
            // command is returned.
            var spaceIdx = ProcessHelper.FindUnquotedPathEnd(expanded);
            return spaceIdx > 0 ? expanded[..spaceIdx] : expanded;
        }

        /// <summary>
        /// Reads the company name from the file's version resource. A blank or missing path, a file
        /// without that field, or any read error gives an empty string.
        /// </summary>
        private string GetFilePublisher(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return string.Empty;

            try
            {
                var info = FileVersionInfo.GetVersionInfo(filePath);
                return info.CompanyName ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Guesses impact from words in the command text, ignoring case. The high-impact words are
        /// checked first, so SecurityHealthSystray.exe, which contains both security and tray, is
        /// rated High. A command matching neither list is Medium; only a blank command is Unknown.
        /// </summary>
        private StartupImpact EstimateImpact(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return StartupImpact.Unknown;
            var lower = command.ToLowerInvariant();

            // High impact indicators
            if (lower.Contains("antivirus") || lower.Contains("security") || lower.Contains("defender"))
                return StartupImpact.High;

            // Common low-impact system startup
            if (lower.Contains("update") || lower.Contains("helper") || lower.Contains("tray"))
                return StartupImpact.Low;

            return StartupImpact.Medium;
        }

        /// <summary>
        /// Splits one CSV line on commas outside double quotes and trims each field. Quote
        /// characters are dropped, so "a,b","c" gives a,b and c. A doubled quote inside a field
        /// toggles the state twice and disappears. An empty line yields one empty field.
        /// </summary>
        private string[] ParseCsvLine(string line)
        {
            var fields = new List<string>();
            var inQuotes = false;
            var field = "";

            foreach (var c in line)
            {
                if (c == '"') { inQuotes = !inQuotes; continue; }
                if (c == ',' && !inQuotes)
                {
                    fields.Add(field.Trim());
                    field = "";
                    continue;
                }
                field += c;
            }
            fields.Add(field.Trim());
            return fields.ToArray();
        }

        /// <summary>
        /// Maps schtasks status text to a state, ignoring case. Null, empty or any other text,
        /// including localized status words, gives Unknown.
        /// </summary>
        private ScheduledTaskState ParseTaskState(string status)
        {
            return status?.ToLowerInvariant() switch
            {
                "ready" => ScheduledTaskState.Ready,
                "running" => ScheduledTaskState.Running,
                "disabled" => ScheduledTaskState.Disabled,
                "queued" => ScheduledTaskState.Queued,
                _ => ScheduledTaskState.Unknown,
            };
        }

        /// <summary>
        /// Blank cells and N/A mean no time. Other text is parsed with the current culture, and
        /// text it cannot parse also gives null.
        /// </summary>
        private DateTime? TryParseDateTime(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "N/A") return null;
            return DateTime.TryParse(value, out var dt) ? dt : null;
        }
    }
}
