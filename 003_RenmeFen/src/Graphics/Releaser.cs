namespace RenmeFen.Graphics
{
    /// <summary>
    /// Holds one native COM pointer so its release can be deferred until the device's owning thread
    /// runs it.
    /// </summary>
    class Releaser
    {
        unsafe IUnknown * obj;

        public unsafe Releaser(IUnknown * obj)
        {
            this.obj = obj;
        }

        /// <summary>
        /// Drops the held reference; the pointer is cleared so a second call does nothing.
        /// </summary>
        public unsafe void Release()
        {
            if (obj != null)
            {
                obj->Release();
                obj = null;
            }
        }
    }
}
