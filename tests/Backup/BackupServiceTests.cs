/*
 * Exercises BackupService against the live registry and file system. Each test creates its own
 * keys or folders, named from a fresh GUID or from a new test folder, and backs them up. It then
 * removes or alters the originals and checks the item counts, the index listing and the results of
 * restore, validate and delete. The third test reaches into the index file backup_index.json in
 * the service's backup directory and truncates it directly.
 */
using SystemCare.Core.Helpers;
using SystemCare.Core.Services;
using Xunit;

namespace SystemCare.Tests.Backup;

public class BackupServiceTests
{
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public async Task A_registry_backup_is_listed_and_restore_brings_the_removed_entries_back()
    {
        // The GUID serves as the Run value name, the App Paths key name and the backup name, so
        // each run touches only its own entries.
        var id = Guid.NewGuid().ToString("N");
        var appPath = $@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\{id}.exe";
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run).SetValue(id, @"C:\gone\app.exe");
        Microsoft.Win32.Registry.CurrentUser.CreateSubKey(appPath).SetValue("", @"C:\gone\app.exe");
        var service = new BackupService();

        // Three paths go in: a full hive name, the short "HKCU" form, and a subkey that was never
        // created. The expected count of 2 means both prefix forms are accepted and the missing
        // key adds nothing.
        var backup = await service.CreateRegistryBackupAsync([$@"HKEY_CURRENT_USER\{Run}", $@"HKCU\{appPath}", $@"HKCU\{appPath}\missing"], id);

        Assert.True(backup.Success, backup.ErrorMessage);
        Assert.Equal(2, backup.ItemsBackedUp);
        var listed = Assert.Single(await service.GetBackupsAsync(), b => b.Id == backup.BackupId);
        // Compares all four listed fields in one tuple. The name comes from the second argument of
        // CreateRegistryBackupAsync.
        Assert.Equal((id, BackupTypeInfo.Registry, BackupStatusInfo.Valid, backup.BackupPath), (listed.Name, listed.Type, listed.Status, listed.FilePath));
        // Registry backups are expected under LocalApplicationData\SystemCare\Backups.
        Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SystemCare", "Backups"), listed.FilePath);
        // The backed-up entries are deleted so that the restore below has to recreate them.
        RegistryHelper.SafeDeleteValue($@"HKCU\{Run}", id);
        RegistryHelper.SafeDeleteKey($@"HKCU\{appPath}");

        var restore = await service.RestoreBackupAsync(backup.BackupId!);

        Assert.True(restore.Success, restore.ErrorMessage);
        Assert.Equal(2, restore.ItemsRestored);
        Assert.Equal(@"C:\gone\app.exe", Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Run)!.GetValue(id));
        Assert.Equal(@"C:\gone\app.exe", Microsoft.Win32.Registry.CurrentUser.OpenSubKey(appPath)!.GetValue(""));
        // After a restore, the listing reports the backup's status as Restored instead of Valid.
        Assert.Equal(BackupStatusInfo.Restored, (await service.GetBackupsAsync()).Single(b => b.Id == backup.BackupId).Status);
    }

    [Fact]
    public async Task Keys_whose_paths_agree_in_the_first_100_characters_are_each_backed_up_and_restored()
    {
        // The prefix is 64 characters long. With a 32-character GUID and 40 'x' characters, the
        // two keys share their first 136 characters and differ only in the final "A" or "B".
        const string uninstall = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        var name = uninstall + Guid.NewGuid().ToString("N") + new string('x', 40);
        var keys = new[] { name + "A", name + "B" };
        foreach (var key in keys)
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key).SetValue("DisplayName", key[^1..]);
        var service = new BackupService();

        var backup = await service.CreateRegistryBackupAsync(keys.Select(k => $@"HKLM\{k}"));
        foreach (var key in keys)
            RegistryHelper.SafeDeleteKey($@"HKLM\{key}");
        var restore = await service.RestoreBackupAsync(backup.BackupId!);

        Assert.Equal((2, 2), (backup.ItemsBackedUp, restore.ItemsRestored));
        // Each key stored its own last character as DisplayName, so "A" and "B" coming back shows
        // that neither restore overwrote the other.
        Assert.All(keys, key => Assert.Equal(key[^1..], Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key)!.GetValue("DisplayName")));
    }

    [Fact]
    public async Task A_malformed_index_reads_as_no_backups_and_is_kept_aside_when_the_next_backup_starts_a_new_one()
    {
        var service = new BackupService();
        var file = Path.Combine(TestEnvironment.NewFolder("index"), "a.txt");
        File.WriteAllText(file, "a");
        await service.CreateFileBackupAsync([file]);
        // Reading the index path from GetBackupDirectory keeps the test tied to wherever the
        // service actually stores its backups.
        var index = Path.Combine(service.GetBackupDirectory(), "backup_index.json");
        // A write cut short leaves the earlier records in a file that no longer parses.
        var cut = File.ReadAllText(index)[..^2];
        File.WriteAllText(index, cut);

        // Once the index no longer parses, the listing is empty rather than an error.
        Assert.Empty(await service.GetBackupsAsync());

        var backup = await service.CreateFileBackupAsync([file]);
        // Only the new backup is listed, so the record of the first backup is not carried over
        // from the broken file.
        Assert.Equal(backup.BackupId, Assert.Single(await service.GetBackupsAsync()).Id);
        // The truncated text is expected to survive, unchanged, in a file matching
        // backup_index.json.*.bad beside the new index.
        Assert.Contains(Directory.GetFiles(service.GetBackupDirectory(), "backup_index.json.*.bad"), kept => File.ReadAllText(kept) == cut);
    }

    [Fact]
    public async Task A_folder_whose_subfolder_holds_a_file_that_cannot_be_read_is_not_counted_as_backed_up()
    {
        var source = TestEnvironment.NewFolder("inuse");
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(source, "sub")).FullName, "in-use.dat");
        File.WriteAllText(file, "a");
        // FileShare.None holds the file exclusively, so the service cannot read it. The using
        // declaration keeps the lock until the test ends, after the backup has run.
        using var inUse = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var backup = await new BackupService().CreateFileBackupAsync([source]);

        // One unreadable file two levels down fails the whole folder: no item is counted and the
        // backup does not succeed.
        Assert.Equal((false, 0), (backup.Success, backup.ItemsBackedUp));
    }

    [Fact]
    public async Task File_backups_keep_same_named_items_apart_then_validate_and_delete()
    {
        var source = TestEnvironment.NewFolder("files");
        var first = Directory.CreateDirectory(Path.Combine(source, "one")).FullName;
        var second = Directory.CreateDirectory(Path.Combine(source, "two", "one")).FullName;
        File.WriteAllText(Path.Combine(first, "data.txt"), "12345");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(second, "nested")).FullName, "data.txt"), "123");
        File.WriteAllText(Path.Combine(source, "two", "data.txt"), "1234567");
        var service = new BackupService();

        // The items are a 7-byte file, folder "one" holding 5 bytes, and a second folder also
        // named "one" holding 3 bytes, plus a missing path. That gives 3 items and 15 bytes.
        var backup = await service.CreateFileBackupAsync([Path.Combine(source, "two", "data.txt"), first, second, Path.Combine(source, "missing")]);

        Assert.True(backup.Success, backup.ErrorMessage);
        Assert.Equal((3, 15L), (backup.ItemsBackedUp, backup.TotalSize));
        // The second folder named "one", at index 2 in the list, is stored as "2_one", so it does
        // not clash with the first.
        Assert.True(File.Exists(Path.Combine(backup.BackupPath!, "2_one", "nested", "data.txt")));
        Assert.True(await service.ValidateBackupAsync(backup.BackupId!));
        // A file backup is expected not to succeed through RestoreBackupAsync.
        Assert.False((await service.RestoreBackupAsync(backup.BackupId!)).Success);

        Assert.True(await service.DeleteBackupAsync(backup.BackupId!));
        Assert.False(Directory.Exists(backup.BackupPath));
        Assert.DoesNotContain(await service.GetBackupsAsync(), b => b.Id == backup.BackupId);
        // Once the backup is deleted, validating or deleting it again returns false instead of
        // throwing.
        Assert.False(await service.ValidateBackupAsync(backup.BackupId!));
        Assert.False(await service.DeleteBackupAsync(backup.BackupId!));
    }
}
