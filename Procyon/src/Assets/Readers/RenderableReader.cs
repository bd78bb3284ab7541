/*
 * Creates a Renderable whose model is loaded through the game loader under the same file name;
 * nothing is read from the stream itself.
 */
using System.IO;
using DallaLio.Assets;
using DallaLio.Link;
using Procyon.Graphics;

namespace Procyon.Assets.Readers
{
	[ContentReader(ContentReaderFlags.GraphicsRead | ContentReaderFlags.GraphicsReady, typeof(Renderable))]
	class RenderableReader : IContentReader<IRenderable>
	{
		public IRenderable Read(string filename, BinaryReader reader, ContentZone zone)
		{
			Renderable r = new Renderable();
			r.Model = ProcyonGame.Loader.Load<Model>(filename);
			return r;
		}
	}
}
