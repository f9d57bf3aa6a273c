using Mathworks.Distcomp.DotnetUtilities;
using Xunit;

namespace SystemCare.Tests.Utilities;

public class DisposableClassTests
{
    /// <summary>
    /// Counts how often each hook runs. ThrowFromManaged makes the managed hook fail after it has
    /// been counted.
    /// </summary>
    private sealed class Resource : DisposableClass
    {
        public int ManagedRuns;
        public int UnmanagedRuns;
        public bool ThrowFromManaged;

        protected override void disposeManagedResources()
        {
            // Counted before the throw, so a run that fails still shows up as one run.
            ManagedRuns++;
            if (ThrowFromManaged) throw new InvalidOperationException("managed hook failed");
        }

        protected override void disposeUnmanagedResources() => UnmanagedRuns++;

        public void Use() => throwIfDisposed();
    }

    [Fact]
    public void Dispose_twice_runs_each_hook_once_and_use_afterwards_throws()
    {
        var resource = new Resource();
        resource.Use();

        resource.Dispose();
        resource.Dispose();

        Assert.Equal(1, resource.ManagedRuns);
        Assert.Equal(1, resource.UnmanagedRuns);
        Assert.Throws<ObjectDisposedException>(resource.Use);
    }

    [Fact]
    public void Throwing_managed_hook_is_swallowed_and_skips_the_unmanaged_hook()
    {
        var resource = new Resource { ThrowFromManaged = true };

        resource.Dispose();
        // The first call threw inside the managed hook, yet this second call must not run either
        // hook again.
        resource.Dispose();

        Assert.Equal(1, resource.ManagedRuns);
        Assert.Equal(0, resource.UnmanagedRuns);
        Assert.Throws<ObjectDisposedException>(resource.Use);
    }
}
