/*
 * Subclasses must be disposed: Dispose runs InternalDispose, sets IsDisposed and suppresses
 * finalization, while an undisposed object's finalizer throws an exception naming its type.
 */
using System;

namespace ProcyonPlatform
{
    public abstract class Unfinalizeable : IDisposable
    {
        public bool IsDisposed { get; private set; }

        protected abstract void InternalDispose();

        ~Unfinalizeable()
        {
            throw new Exception(String.Format("Unfinalizeable class \"{0}\" is being finalized", this.GetType().Name));
        }
        public void Dispose()
        {
            InternalDispose();
            IsDisposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
