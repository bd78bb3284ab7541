/*
 * Requires explicit disposal: Dispose runs Disposal and suppresses finalization, and the finalizer
 * throws for any instance never disposed.
 */
using System;

namespace DallaLio.Utility
{
    public abstract class Unfinalizeable : IDisposable
    {
        protected abstract void Disposal();
        
        ~Unfinalizeable()
        {
            throw new Exception(String.Format("Unfinalizeable class \"{0}\" is being finalized", this.GetType().Name));
        }
        public void Dispose()
        {
            Disposal();
            GC.SuppressFinalize(this);
        }
    }
}
