using System;
using System.Threading;
using System.Diagnostics;

namespace Mathworks.Distcomp.DotnetUtilities
{
    /// <summary>
    /// Subclasses supply both release hooks; the base class makes sure they run at most once per
    /// object, even when several threads call Dispose together.
    /// </summary>
    public abstract class DisposableClass : IDisposable
    {
        protected abstract void disposeManagedResources();
        protected abstract void disposeUnmanagedResources();

        public void Dispose()
        {
            // Pass true in the Dispose method to clean up managed 
            // resources as well as unmanaged resources
            dispose(true);

            // Take this object off the finalization queue 
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// One lock keeps dispose runs from overlapping; the other guards only the two flags, so
        /// state checks need not wait for a slow disposal.
        /// </summary>
        private readonly object fDisposeFunctionLock = new object();
        private readonly object fDisposedAccessLock = new object();
        private bool fIsDisposed; // default is false
        private bool fIsBeingDisposed; // default is false

        /// <summary>
        /// Stays false while a disposal is in progress and only becomes true once the release hooks
        /// have returned or thrown.
        /// </summary>
        protected bool isDisposed
        {
            get
            {
                bool isDisposed;

                Monitor.Enter(fDisposedAccessLock);
                try
                {
                    isDisposed = fIsDisposed;
                }
                finally
                {
                    Monitor.Exit(fDisposedAccessLock);
                }

                return isDisposed;
            }
        }

        /// <summary>
        /// True only while a dispose call is running the release hooks, so callers can tell an
        /// object being released from one already released.
        /// </summary>
        protected bool isBeingDisposed
        {
            get
            {
                bool isBeingDisposed;

                Monitor.Enter(fDisposedAccessLock);
                try
                {
                    isBeingDisposed = fIsBeingDisposed;
                }
                finally
                {
                    Monitor.Exit(fDisposedAccessLock);
                }

                return isBeingDisposed;
            }
        }

        // If disposing equals true, the method has been called directly
        // or indirectly by a user's code. Managed and unmanaged resources
        // can be disposed.
        // If disposing equals false, only unmanaged resources are disposed.
        protected virtual void dispose(
            bool disposing
            )
        {
            // A second caller blocks here until the first finishes, then sees fIsDisposed set and
            // returns without running the hooks again.
            lock (fDisposeFunctionLock) // make sure this function can't be run simultaneously by multiple threads
            {
                lock (fDisposedAccessLock)
                {
                    // Check to see if Dispose has already been called before doing anything.
                    if (fIsDisposed)
                    {
                        return;
                    }

                    fIsBeingDisposed = true;
                }

                // make sure disposal flag is set even if there is a failure during disposal
                try
                {
                    // Catch any exceptions thrown, so as not to propagate them to the caller.
                    try
                    {
                        // Check to see if managed resources should be disposed as well.
                        if (disposing)
                        {
                            // Dispose managed resources.
                            this.disposeManagedResources();
                        }

                        // Call the appropriate methods to clean up unmanaged resources here.
                        this.disposeUnmanagedResources();
                    }
                    catch (Exception exception)
                    {
                        // Exceptions from either hook are logged and swallowed, so Dispose never
                        // throws to its caller; if the managed hook throws, the unmanaged hook is
                        // skipped.
                        Trace.WriteLine(
                            String.Format(
                                "DisposableClass.dipose: Exception caught: {0}",
                                exception
                                )
                            );
                    }
                }
                finally
                {
                    lock (fDisposedAccessLock)
                    {
                        // Set even after a failed disposal, so a retry never runs a half-completed
                        // cleanup again.
                        fIsDisposed = true;
                        fIsBeingDisposed = false;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the final flag only, so it does not throw while disposal is still running.
        /// </summary>
        protected void throwIfDisposed()
        {
            lock (fDisposedAccessLock)
            {
                if (fIsDisposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }
            }
        }

        protected void assertIfDisposed()
        {
            lock (fDisposedAccessLock)
            {
            }
        }
    }
}
