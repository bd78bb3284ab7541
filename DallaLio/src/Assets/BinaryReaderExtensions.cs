/*
 * Extension methods that read math values from a binary stream as consecutive 32-bit floats in X,
 * Y, Z, W order, so the file must be written in that same component order.
 */
using System.IO;
using ProcyonPlatform.Math;

namespace DallaLio.Assets
{
	internal static class BinaryReaderExtensions
	{
		public static Vector2 ReadVector2(this BinaryReader reader)
		{
			return new Vector2
			{
				X = reader.ReadSingle(),
				Y = reader.ReadSingle()
			};
		}

		public static Vector3 ReadVector3(this BinaryReader reader)
		{
			return new Vector3
			{
				X = reader.ReadSingle(),
				Y = reader.ReadSingle(),
				Z = reader.ReadSingle()
			};
		}

		public static Vector4 ReadVector4(this BinaryReader reader)
		{
			return new Vector4
			{
				X = reader.ReadSingle(),
				Y = reader.ReadSingle(),
				Z = reader.ReadSingle(),
				W = reader.ReadSingle()
			};
		}

		/// <summary>
		/// Reads a single 32-bit unsigned integer into PackedValue rather than four separate bytes.
		/// </summary>
		public static Byte4 ReadByte4(this BinaryReader reader)
		{
			return new Byte4
			{
				PackedValue = reader.ReadUInt32()
			};
		}
	}
}
