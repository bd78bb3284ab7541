/*
 * Holds one mesh vertex in 24 bytes: a full-precision position with w fixed at 1, and a normal and
 * a tangent each packed into four bytes. Vectors in the range -1 to 1 are scaled into the 0 to 254
 * byte range on write and scaled back on read. Equality and hashing compare the decoded vectors,
 * not the raw bytes.
 */
using System;
using RenmeFen.Graphics;
using ProcyonPlatform.Math;

namespace Procyon.Graphics {
	struct Vertex {
		/// <summary>
		/// Position setters and constructors always store w as 1.
		/// </summary>
		Vector4 pos;
		Byte4 normal;
		Byte4 tangent;

		public ulong PackedPosition {
			// Round-trips through HalfVector4, so the packed value and a position set through it
			// keep only half-float precision.
			get { return new HalfVector4 (pos).PackedValue; }
			set {
				HalfVector4 half = default (HalfVector4);
				half.PackedValue = value;
				pos = half.ToVector4 ();
			}
		}
		public Vector3 Position {
			get { return new Vector3 (pos.X, pos.Y, pos.Z); }
			set { pos = new Vector4 (value, 1); }
		}
		public uint PackedNormal {
			get { return normal.PackedValue; }
			set { normal.PackedValue = value; }
		}
		public uint PackedTangent {
			get { return tangent.PackedValue; }
			set { tangent.PackedValue = value; }
		}
		public Vector3 Normal {
			get { return ScaleToNormalize (normal.ToVector4 ()); }
			// Goes through ScaleToByte, so the stored w byte is 0, which Tangent4 later reads back
			// as -1.
			set { normal = new Byte4 (ScaleToByte (value)); }
		}
		public Vector3 Tangent {
			get { return ScaleToNormalize (tangent.ToVector4 ()); }
			set { tangent = new Byte4 (ScaleToByte (value)); }
		}
		public Vector4 Tangent4 {
			get { return ScaleToNormalize4 (tangent.ToVector4 ()); }
			set { tangent = new Byte4 (ScaleToByte4 (value)); }
		}

		public Vertex (Vector3 position) {
			pos = new Vector4 (position, 1);
			// A zero normal encodes as 127 in x, y and z: (0 * 0.5 + 0.5) * 254 = 127.
			normal = new Byte4 (ScaleToByte (default (Vector3)));
			tangent = new Byte4 (ScaleToByte (default (Vector3)));
		}

		public Vertex (Vector3 position, Vector3 texCoord) {
			pos = new Vector4 (position, 1);
			normal = new Byte4 (ScaleToByte (default (Vector3)));
			// The second argument is stored in the tangent slot, so a value read back through
			// Tangent returns it after byte quantization.
			tangent = new Byte4 (ScaleToByte (texCoord));
		}

		public override int GetHashCode () {
			// Built from the decoded values, so it agrees with Equals, which compares the same
			// three properties.
			return Position.GetHashCode () + Normal.GetHashCode () + Tangent4.GetHashCode ();
		} 

		/// <summary>
		/// Inverse of ScaleToByte: 0 maps to -1, 127 to 0 and 254 to 1.
		/// </summary>
		static Vector3 ScaleToNormalize (Vector4 iv) {
			Vector3 v = new Vector3 (iv.X, iv.Y, iv.Z);
			v /= 254;
			return (v * 2) - new Vector3 (1, 1, 1);
		}
		static Vector4 ScaleToNormalize4 (Vector4 iv) {
			Vector4 v = new Vector4 (iv.X, iv.Y, iv.Z, iv.W);
			v /= 254;
			return (v * 2) - new Vector4 (1, 1, 1, 1);
		}
		/// <summary>
		/// Maps -1..1 to 0..254 (for example, 1 gives 254), and sets w to 0.
		/// </summary>
		static Vector4 ScaleToByte (Vector3 v) {
			v = (v * 0.5f) + new Vector3 (0.5f, 0.5f, 0.5f);
			v *= 254;
			return new Vector4 (v, 0);
		}
		static Vector4 ScaleToByte4 (Vector4 v) {
			v = (v * 0.5f) + new Vector4 (0.5f, 0.5f, 0.5f, 0.5f);
			v *= 254;
			return v;
		}
		public override bool Equals (object obj) {
			if (!(obj is Vertex)) { return false; }
			Vertex v = (Vertex)obj;
			if (!v.Position.Equals (Position)) { return false; }
			if (!v.Normal.Equals (Normal)) { return false; }
			if (!v.Tangent4.Equals (Tangent4)) { return false; }
			return true;
			}

		/// <summary>
		/// The offsets follow the field order: a 16-byte Float4 position at 0, then normal at 16
		/// and tangent at 20.
		/// </summary>
		public static VertexElement[] Elements {
			get {
				return new VertexElement[]
			{ 
			new VertexElement(0, DeclType.Float4, DeclMethod.Default, DeclUsage.Position, 0),
					new VertexElement(16, DeclType.Ubyte4, DeclMethod.Default, DeclUsage.Normal, 0),
					new VertexElement(20, DeclType.Ubyte4, DeclMethod.Default, DeclUsage.Tangent, 0),
			}; }
		}
		public static int Stride {
			// 16 bytes of position plus two 4-byte packed vectors; this must match the Elements
			// offsets.
			get { return 24; }
		}
	}
}
