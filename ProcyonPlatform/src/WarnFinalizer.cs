using System;
using System.Diagnostics;

namespace ProcyonPlatform
{
    /// <summary>
    /// Subclasses should be disposed explicitly; reaching the finalizer warns about the missed
    /// Dispose (unless SuppressWarning was called) and still cleans up through InternalFinalize.
    /// </summary>
    public abstract class WarnFinalizer : IDisposable
    {
        private bool warningSuppressed;

        ~WarnFinalizer()
        {
            if (!warningSuppressed)
                Debug.WriteLine(String.Format("WarnFinalizer class \"{0}\" was not disposed", this.GetType().Name));
            InternalFinalize();
        }
        public void Dispose()
        {
            InternalDispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// For objects that are meant to live until the finalizer collects them.
        /// </summary>
        public void SuppressWarning()
        {
            warningSuppressed = true;
        }

        protected virtual void InternalDispose()
        {
        }

        /// <summary>
        /// Runs on the finalizer thread.
        /// </summary>
        protected virtual void InternalFinalize()
        {
        }
    }
}
