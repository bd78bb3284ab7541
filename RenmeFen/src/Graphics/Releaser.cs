/*
 * Defers one COM Release call by storing an interface pointer until Release runs.
 */
namespace RenmeFen.Graphics
{
    class Releaser
    {
        unsafe IUnknown * obj;

        public unsafe Releaser(IUnknown * obj)
        {
            this.obj = obj;
        }

        public unsafe void Release()
        {
            obj->Release();
        }
    }
}
