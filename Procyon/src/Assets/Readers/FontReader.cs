/*
 * Reads a font as a one-byte-per-pixel bitmap, three layout metrics and a glyph table, and builds
 * a Font from them.
 */
namespace Procyon.Assets.Readers
{
	using System;
	using System.Collections.Generic;
	using System.IO;

	using Procyon.Graphics;

	using DallaLio.Assets;
	using DallaLio.Link;

	[DallaLio.Assets.ContentReader(new Type[] { typeof(Font) })]
	internal class FontReader : IContentReader<IFont>
	{
		public IFont Read(string filename, BinaryReader reader, ContentZone zone)
		{
			int width = reader.ReadInt32();
			int height = reader.ReadInt32();
			byte[] bitmap = reader.ReadBytes(width * height);
			// Each source byte is copied into all four channels, so 200 becomes 200,200,200,200
			// and alpha equals coverage. A 64 by 32 bitmap grows from 2048 to 8192 bytes.
			var rgbBitmap = new byte[bitmap.Length * 4];
			for (int index = 0; index < bitmap.Length; ++index)
			{
				rgbBitmap[index * 4] = bitmap[index];
				rgbBitmap[index * 4 + 1] = bitmap[index];
				rgbBitmap[index * 4 + 2] = bitmap[index];
				rgbBitmap[index * 4 + 3] = bitmap[index];
			}
			float lineSpacing = reader.ReadSingle();
			float yOffset = reader.ReadSingle();
			float minLetterHeight = reader.ReadSingle();
			int glyphCount = reader.ReadInt32();
			Dictionary<int, Font.Glyph> glyphs = new Dictionary<int, Font.Glyph>();
			for (int index = 0; index < glyphCount; ++index)
			{
				// Glyphs are keyed by the integer read first; a repeated key makes Add throw.
				int key = reader.ReadInt32();
				Font.Glyph glyph = new Font.Glyph();
				glyph.x = reader.ReadSingle();
				glyph.y = reader.ReadSingle();
				glyph.spacingWidth = reader.ReadSingle();
				glyph.textureWidth = reader.ReadSingle();
				glyph.quadWidth = reader.ReadSingle();
				glyph.spacingOffset = reader.ReadSingle();
				glyphs.Add(key, glyph);
			}
			// The constructor takes minLetterHeight first, though the file stores it third.
			return new Font(minLetterHeight, lineSpacing, yOffset, width, height, rgbBitmap, glyphs);
		}
	}
}
