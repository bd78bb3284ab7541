/*
 * Tests for the graphics device. One resizes the window and checks that Set rebuilds the back
 * buffer at the new client size, marks a dynamic vertex buffer and a render target as content
 * lost, does not recreate disposed shaders, and leaves nothing holding it back from the reset. The
 * other checks which elements VertexBuffer.SetData writes and where. Each test makes its own
 * window and device and releases both in finally.
 */
using System.Threading;
using ProcyonPlatform.Math;
using RenmeFen;
using RenmeFen.Graphics;
using Xunit;

namespace Procyon.Tests.RenmeFen
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, so the two tests never share the
    /// window system at once.
    /// </summary>
    [Collection("RenmeFen window")]
    public unsafe class GraphicsTests
    {
        struct TestVertex
        {
            public Vector4 Position;

            public static VertexElement[] Elements
            {
                get { return new[] { new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.Position, 0) }; }
            }

            public static int Stride
            {
                // Sixteen bytes is the one Float4 position element: four 4-byte floats.
                get { return 16; }
            }
        }

        [Fact]
        public void SetAfterResizeResetsResourcesAndRunsQueuedReleases()
        {
            var window = new Window("Test", "Test", 0, 0, 320, 240);
            var device = new GraphicsDevice(window, false, 0, 0, 0, 0, false);
            try
            {
                var dynamicVb = new VertexBuffer(device, typeof(TestVertex), true, 64);
                var target = new RenderTarget(device, 32, 32, 0, TextureFormat.A8R8G8B8, true);
                device.SetRenderTarget(target);
                device.SetRenderTarget(null);
                // Disposed off the main thread, so its surfaces wait in the release queue.
                var dropped = new RenderTarget(device, 16, 16, 0, TextureFormat.A8R8G8B8, false);
                var thread = new Thread(dropped.Dispose);
                thread.Start();
                thread.Join();
                // Disposed shaders leave the reset list, so the reset does not create them again.
                var pixelShader = new PixelShader(device, new byte[4]);
                var vertexShader = new VertexShader(device, new byte[4]);
                pixelShader.Dispose();
                vertexShader.Dispose();

                window.SetSize(400, 300);
                // Pumping lets the window take in the resize before Set reads the client size for
                // the new back buffer.
                window.PumpMessages();
                // The device refuses a reset while any default-pool object is still held.
                Assert.True(device.Set(false, 0, 0, 0, 0, false));
                Assert.Equal(window.ClientWidth, device.BackBufferWidth);
                // A non-null vb shows that the dynamic buffer was created again after the reset,
                // though its contents are gone.
                Assert.True(dynamicVb.vb != null && dynamicVb.IsContentLost);
                Assert.True(target.IsContentLost);
                Assert.True(pixelShader.shader == null && vertexShader.shader == null);

                dynamicVb.Dispose();
                target.Dispose();
            }
            finally
            {
                device.Dispose();
                window.Close();
            }
        }

        [Fact]
        public void SetDataWritesElementsAtTheByteOffset()
        {
            var window = new Window("Test", "Test", 0, 0, 320, 240);
            var device = new GraphicsDevice(window, false, 0, 0, 0, 0, false);
            try
            {
                var vb = new VertexBuffer(device, typeof(TestVertex), true, 64);
                // Source index 1 and count 2 take Vector4(2) and Vector4(3). Byte offset 16 puts
                // them in elements 1 and 2, so elements 0 and 3 stay zero.
                vb.SetData(16, new[] { new Vector4(1), new Vector4(2), new Vector4(3) }, 1, 2, SetDataOptions.NoOverwrite);
                float* p;
                // In Direct3D 9, an offset and size of 0 lock the whole buffer.
                vb.vb->Lock(0, 0, (void**)&p, 0);
                // p[4k] is the first float of element k, since each element is four floats.
                Assert.Equal(new float[] { 0, 2, 3, 0 }, new[] { p[0], p[4], p[8], p[12] });
                vb.Dispose();
            }
            finally
            {
                device.Dispose();
                window.Close();
            }
        }
    }
}
