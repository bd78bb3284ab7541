/*
 * Deserializes a meter asset from a binary stream: a fill level, a length-prefixed vertex array,
 * then a length-prefixed array of 16-bit indices, all handed to Meter with the file name.
 */
using System.IO;
using DallaLio.Assets;
using DallaLio.Link;
using Procyon.Graphics;

namespace Procyon.Assets.Readers
{
	[ContentReader(typeof(Meter))]
	class MeterReader : IContentReader<IMeter>
	{
		public IMeter Read(string filename, BinaryReader reader, ContentZone zone)
		{
			float fillLevel = reader.ReadSingle();

			MeterVertex[] verts = new MeterVertex[reader.ReadInt32()];
			for (int i = 0; i < verts.Length; i++)
			{
				// Each vertex record is two Vector2 values then three Vector4 values, read in this
				// exact order.
				MeterVertex v = new MeterVertex();
				v.pos1 = reader.ReadVector2();
				v.pos2 = reader.ReadVector2();
				v.blend = reader.ReadVector4();
				v.color = reader.ReadVector4();
				v.glowData = reader.ReadVector4();
				verts[i] = v;
			}

			ushort[] indices = new ushort[reader.ReadInt32()];
			for (int i = 0; i < indices.Length; i++)
			{
				indices[i] = reader.ReadUInt16();
			}

			return new Meter(verts, indices, fillLevel, filename);
		}
	}
}
