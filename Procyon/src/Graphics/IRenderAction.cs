namespace Procyon.Graphics
{
	/// <summary>
	/// Work that needs the graphics device, such as creating buffers. Renderer.AddAction runs it
	/// at once on the main thread, or queues it for the render loop from any other thread.
	/// </summary>
	internal interface IRenderAction
	{
		void DoRenderAction();
	}
}
