using System;
using System.IO;

namespace ContentBuilder
{
	/// <summary>
	/// Writes the placeholder content into the folder given (the Content folder beside
	/// Procyon.exe). Textures are blank, models boxes, effects carry no shader bytecode and every
	/// sound and song is the silent Ogg file built into this program.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: ContentBuilder <output Content folder>");
				return 1;
			}

			var silence = new MemoryStream();
			using (Stream resource = typeof(Program).Assembly.GetManifestResourceStream("silence.ogg"))
				resource.CopyTo(silence);
			var output = new Output(Path.GetFullPath(args[0]));
			Assets.WriteAll(output, silence.ToArray());
			Levels.WriteAll(output);
			Console.WriteLine("ContentBuilder: {0} files written, {1} unchanged in {2}", output.Written, output.Unchanged, args[0]);
			return 0;
		}
	}
}
