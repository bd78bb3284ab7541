using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ContentBuilder
{
	/// <summary>
	/// Writes files under the output folder. A file whose bytes are already there is left alone,
	/// so running again changes nothing.
	/// </summary>
	internal class Output
	{
		/// <summary>
		/// Loader skips these 8 characters, then reads the int32 offset of the gzip data.
		/// </summary>
		private const string Header = "PROCYON1";

		private readonly string root;
		public int Written, Unchanged;

		public Output(string root)
		{
			this.root = root;
		}

		/// <summary>
		/// Content/&lt;name&gt;.procyon: header, offset 12, then the body gzipped.
		/// </summary>
		public void Asset(string name, Action<BinaryWriter> body)
		{
			var data = new MemoryStream();
			using (var writer = new BinaryWriter(data))
				body(writer);

			var file = new MemoryStream();
			using (var writer = new BinaryWriter(file))
			{
				writer.Write(Header.ToCharArray());
				writer.Write(12);
				using (var gzip = new GZipStream(file, CompressionMode.Compress, true))
				{
					byte[] bytes = data.ToArray();
					gzip.Write(bytes, 0, bytes.Length);
				}
				Save(Path.Combine(root, name + ".procyon"), file.ToArray());
			}
		}

		/// <summary>
		/// A plain file at a path relative to the output folder.
		/// </summary>
		public void Copy(string relativePath, byte[] bytes)
		{
			Save(Path.Combine(root, relativePath), bytes);
		}

		private void Save(string path, byte[] bytes)
		{
			path = path.Replace('/', Path.DirectorySeparatorChar);
			if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(bytes))
			{
				Unchanged++;
				return;
			}
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, bytes);
			Written++;
		}
	}

	internal static class BinaryWriterExtensions
	{
		/// <summary>
		/// Little-endian floats in the order given, as ReadVector2/3/4 read them.
		/// </summary>
		public static void WriteFloats(this BinaryWriter writer, params float[] values)
		{
			foreach (float value in values)
				writer.Write(value);
		}

		/// <summary>
		/// A unit normal packed into four bytes, 0..255 for -1..1 (Byte4, x in the low byte).
		/// </summary>
		public static void WriteNormal(this BinaryWriter writer, float[] normal)
		{
			foreach (float value in normal)
				writer.Write((byte)System.Math.Round((value + 1f) * 127.5f));
			writer.Write((byte)0);
		}
	}
}
