/*
 * Drives a page that lists saved backups and lets the user restore, delete, validate or browse
 * them through an IBackupService taken from the app's service container. The constructor reads the
 * backup directory and starts a load. The load copies each service entry into a new BackupEntry
 * and replaces the whole Backups collection, newest first. Restore, delete and validate act on
 * SelectedBackup. They ask for confirmation where data changes, and they bracket the service call
 * with IsLoading and StatusMessage updates. A successful restore and a delete-all end by reloading
 * the list, while a single delete removes its entry in place.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using SystemCare.Core.Services;
using SystemCare.Models;

namespace SystemCare.ViewModels;

/// <summary>
/// ViewModel for the Backup Manager page.
/// </summary>
public partial class BackupManagerViewModel : ObservableObject
{
    /// <summary>
    /// Resolved once in the constructor and used by every command, so all backup reads and changes
    /// go through it.
    /// </summary>
    private readonly IBackupService _backupService;

    /// <summary>
    /// The toolkit generates a public Backups property from this field. Loading replaces the whole
    /// collection rather than editing it, so bindings see a new instance after each reload.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BackupEntry> _backups = new();

    [ObservableProperty]
    private BackupEntry? _selectedBackup;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _backupDirectory = string.Empty;

    public BackupManagerViewModel()
    {
        _backupService = App.Services.GetRequiredService<IBackupService>();
        BackupDirectory = _backupService.GetBackupDirectory();
        // The generated LoadBackupsCommand is started but not awaited, so the constructor returns
        // while the list is still loading and IsLoading is true.
        LoadBackupsCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task LoadBackupsAsync()
    {
        IsLoading = true;
        StatusMessage = "Loading backups...";

        try
        {
            var backups = await _backupService.GetBackupsAsync();
            // Each service entry is copied field by field into a new BackupEntry, then sorted by
            // CreatedAt descending, so an entry created later appears above an earlier one. The
            // previously selected object is not part of the new collection.
            Backups = new ObservableCollection<BackupEntry>(
                backups.Select(b => new BackupEntry
                {
                    Id = b.Id,
                    Name = b.Name,
                    Description = b.Description,
                    Type = b.Type,
                    CreatedAt = b.CreatedAt,
                    FilePath = b.FilePath,
                    Size = b.Size,
                    Status = b.Status,
                    ItemCount = b.ItemCount,
                    SourceOperation = b.SourceOperation
                }).OrderByDescending(b => b.CreatedAt));

            StatusMessage = $"Found {Backups.Count} backups";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error loading backups: {ex.Message}";
        }
        finally
        {
            // Runs on success and on error alike, so a caller that awaits this method finds
            // IsLoading false when it returns, even in the middle of its own loading phase.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        if (SelectedBackup == null)
        {
            return;
        }

        // Nothing changes unless the user answers Yes; any other answer returns before IsLoading
        // is set.
        var result = MessageBox.Show(
            $"Are you sure you want to restore the backup '{SelectedBackup.Name}'?\n\n" +
            $"Type: {SelectedBackup.TypeDisplayName}\n" +
            $"Created: {SelectedBackup.FormattedDate}\n" +
            $"Items: {SelectedBackup.ItemCount}",
            "Confirm Restore",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Restoring backup...";

        try
        {
            var restoreResult = await _backupService.RestoreBackupAsync(SelectedBackup.Id);

            if (restoreResult.Success)
            {
                StatusMessage = $"Successfully restored {restoreResult.ItemsRestored} items";
                MessageBox.Show(
                    $"Backup restored successfully.\n\n" +
                    $"Items restored: {restoreResult.ItemsRestored}",
                    "Restore Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Called as a method rather than through the command, and it rewrites
                // StatusMessage to the found count, replacing the success message set just above.
                await LoadBackupsAsync();
            }
            else
            {
                StatusMessage = $"Restore failed: {restoreResult.ErrorMessage}";
                MessageBox.Show(
                    $"Failed to restore backup.\n\n{restoreResult.ErrorMessage}",
                    "Restore Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // An exception from the service only updates the status line; unlike a failed result,
            // it shows no dialog.
            StatusMessage = $"Error restoring backup: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteBackupAsync()
    {
        if (SelectedBackup == null)
        {
            return;
        }

        var result = MessageBox.Show(
            $"Are you sure you want to delete the backup '{SelectedBackup.Name}'?\n\n" +
            $"This action cannot be undone.",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        var backup = SelectedBackup;
        IsLoading = true;
        StatusMessage = "Deleting backup...";

        try
        {
            var success = await _backupService.DeleteBackupAsync(SelectedBackup.Id);

            if (success)
            {
                // Removing in place keeps the other rows and their order without a reload; the
                // entry taken before the await is removed even if another row is selected by now,
                // and SelectedBackup is cleared so later commands don't act on the deleted entry.
                Backups.Remove(backup);
                SelectedBackup = null;
                StatusMessage = "Backup deleted successfully";
            }
            else
            {
                StatusMessage = "Failed to delete backup";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error deleting backup: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ValidateBackupAsync()
    {
        if (SelectedBackup == null)
        {
            return;
        }

        // Validation only reads, so there is no confirmation step before the service call.
        IsLoading = true;
        StatusMessage = "Validating backup...";

        try
        {
            var isValid = await _backupService.ValidateBackupAsync(SelectedBackup.Id);

            if (isValid)
            {
                StatusMessage = "Backup is valid";
                MessageBox.Show(
                    "The backup is valid and can be restored.",
                    "Validation Result",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                StatusMessage = "Backup is invalid or corrupted";
                MessageBox.Show(
                    "The backup appears to be invalid or corrupted.",
                    "Validation Result",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void OpenBackupFolder()
    {
        try
        {
            // Directory.Exists is false when FilePath names a file, does not exist, or is null, so
            // in those cases Explorer opens the backup root instead.
            if (SelectedBackup != null && Directory.Exists(SelectedBackup.FilePath))
            {
                Process.Start("explorer.exe", SelectedBackup.FilePath);
            }
            else
            {
                Process.Start("explorer.exe", BackupDirectory);
            }
        }
        catch (Exception ex)
        {
            // A failure to start Explorer is shown in a dialog, because this command sets no
            // status message of its own.
            MessageBox.Show(
                $"Could not open folder.\n\n{ex.Message}",
                "Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task DeleteAllBackupsAsync()
    {
        // Checks the loaded list rather than the service, so the count reflects the last load.
        if (Backups.Count == 0)
        {
            MessageBox.Show(
                "No backups to delete.",
                "No Backups",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show(
            $"Are you sure you want to delete all {Backups.Count} backups?\n\n" +
            $"This action cannot be undone.",
            "Confirm Delete All",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        IsLoading = true;
        StatusMessage = "Deleting all backups...";

        try
        {
            // A snapshot is iterated so the loop is unaffected by any change to Backups during the
            // awaits.
            var backupsToDelete = Backups.ToList();
            int deleted = 0;
            foreach (var backup in backupsToDelete)
            {
                // Failures are skipped, not retried. With five entries where two deletions return
                // false, the status reads "Deleted 3 backups" and the reload leaves those two in
                // the list.
                if (await _backupService.DeleteBackupAsync(backup.Id))
                {
                    deleted++;
                }
            }
            // The reload sets IsLoading false and a found-count status, and the next line then
            // overwrites that status with the deletion total.
            await LoadBackupsAsync();
            StatusMessage = $"Deleted {deleted} backups";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
