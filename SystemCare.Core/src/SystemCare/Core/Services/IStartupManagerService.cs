namespace SystemCare.Core.Services;

/// <summary>
/// Interface for startup manager operations.
/// </summary>
public interface IStartupManagerService
{
    /// <summary>
    /// Startup items are addressed by itemId and scheduled tasks by their task path, so the two use
    /// separate calls.
    /// </summary>
    Task<IEnumerable<StartupItem>> GetStartupItemsAsync(CancellationToken cancellationToken = default);
    Task<bool> SetStartupItemEnabledAsync(string itemId, bool enabled, CancellationToken cancellationToken = default);
    Task<bool> DeleteStartupItemAsync(string itemId, CancellationToken cancellationToken = default);

    Task<IEnumerable<ScheduledTaskItem>> GetScheduledTasksAsync(CancellationToken cancellationToken = default);
    Task<bool> SetScheduledTaskEnabledAsync(string taskPath, bool enabled, CancellationToken cancellationToken = default);
}

/// <summary>
/// Startup location types.
/// </summary>
public enum StartupLocation
{
    /// <summary>
    /// Entries in the local machine and all-users startup folder may need elevated rights to
    /// change.
    /// </summary>
    RegistryCurrentUser,
    RegistryLocalMachine,
    StartupFolder,
    StartupFolderAllUsers,
    ScheduledTask
}

/// <summary>
/// Startup impact level.
/// </summary>
public enum StartupImpact
{
    /// <summary>
    /// Unknown is the default value of zero and is kept apart from a measured Low.
    /// </summary>
    Unknown,
    Low,
    Medium,
    High
}

/// <summary>
/// Scheduled task state.
/// </summary>
public enum ScheduledTaskState
{
    /// <summary>
    /// Unknown is the default value of zero, used when a task's state cannot be read.
    /// </summary>
    Unknown,
    Disabled,
    Ready,
    Running,
    Queued
}
