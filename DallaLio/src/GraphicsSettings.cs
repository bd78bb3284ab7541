/*
 * Holds the graphics options and keeps them in a small binary file. The constructor first fills
 * every field through SetDefaults, picking the monitor resolution nearest to 1280x720 and quality
 * levels from the detected GPUs, then overlays the values saved in the file when one exists in
 * version 4 format. Save writes the same fields in the same order, so the write sequence in Save
 * and the read sequence in the constructor must change together.
 */
using System;
using System.IO;
using System.Linq;
using DallaLio.Assets;
using RenmeFen.Graphics;

namespace DallaLio
{
	public class GraphicsSettings
	{
		const int Version = 4;
		MonitorResolution[] resolutions;
		const string filename = "GraphicsSettings";

		public bool Fullscreen;
		public int FullscreenWidth;
		public int FullscreenHeight;
		public int WindowWidth;
		public int WindowHeight;

		public int Antialiasing;
		public bool VSync;

		public ParticleQuality ParticleQuality;
		public PostprocessQuality PostprocessQuality;
		public Orientation Orientation;

		public int Adapter;

		public int DefaultWidth, DefaultHeight;

		public void SetDefaults()
		{
			Fullscreen = true;
			Orientation = Orientation.Automatic;
			// Tracks the smallest squared distance found so far; starting at MaxValue lets the
			// first resolution always win.
			float bestValue = float.MaxValue;
			int w = 1280;
			int h = 720;
			foreach (var res in resolutions)
			{
				float distSameOrientation, distFlippedOrientation;
				// Squared distance to 1280x720, and to 720x1280 on the next line, so portrait
				// modes compete fairly. Example: 1366x768 gives 86²+48² = 9700, while 1920x1080
				// gives 539200, so 1366x768 is chosen.
				distSameOrientation = (res.Width - w) * (float)(res.Width - w) + (res.Height - h) * (float)(res.Height - h);
				distFlippedOrientation = (res.Width - h) * (float)(res.Width - h) + (res.Height - w) * (float)(res.Height - w);
				// The strict comparison keeps the earlier resolution on ties; with an empty array
				// the size fields keep their previous values.
				if (distSameOrientation < bestValue || distFlippedOrientation < bestValue)
				{
					DefaultWidth = FullscreenWidth = WindowWidth = res.Width;
					DefaultHeight = FullscreenHeight = WindowHeight = res.Height;
					bestValue = System.Math.Min(distSameOrientation, distFlippedOrientation);
				}
			}
			
			PostprocessQuality = PostprocessQuality.Medium;
			ParticleQuality = ParticleQuality.High;
			// The Intel check comes first, so it wins even when every GPU supports HDR.
			if (ProcyonContext.AreAnyIntelGpu)
			{
				PostprocessQuality = PostprocessQuality.Medium;
				ParticleQuality = ParticleQuality.Medium;
			}
			else if (ProcyonContext.DoAllSupportHdr)
			{
				PostprocessQuality = PostprocessQuality.High;
				ParticleQuality = ParticleQuality.High;
			}

			Antialiasing = 0;
			VSync = false;
		}
		public void Save()
		{
			FileStream file = null;
			try
			{
				// A failed open is swallowed and leaves file null, so Save silently writes
				// nothing.
				file = SaveLocation.OpenFile(filename, FileMode.Create);
			}
			catch (Exception)
			{

			}

			if (file != null)
			{
				using (BinaryWriter writer = new BinaryWriter(file))
				{
					// The version number goes first so the constructor can decide how to read the
					// rest.
					writer.Write(Version);
					writer.Write(Fullscreen);
					writer.Write(WindowWidth);
					writer.Write(WindowHeight);
					writer.Write(FullscreenWidth);
					writer.Write(FullscreenHeight);
					writer.Write(Antialiasing);
					writer.Write(VSync);
					writer.Write((int)ParticleQuality);
					writer.Write((int)PostprocessQuality);
					writer.Write((int)Orientation);
					writer.Write(Adapter);
				}
			}
		}
		public GraphicsSettings(MonitorResolution[] resolutions)
		{
			this.resolutions = resolutions;
			SetDefaults();

			FileStream file = null;
			if (SaveLocation.FileExists(filename))
			{
				try
				{
					file = SaveLocation.OpenFile(filename, FileMode.Open);
				}
				catch (Exception)
				{

				}
			}
			if (file != null)
			{
				using (BinaryReader reader = new BinaryReader(file))
				{
					try
					{
					int loadVersion = reader.ReadInt32();
					// Only version 4 is read; any other version leaves the defaults from
					// SetDefaults in place.
					switch (loadVersion)
					{
						case 4:
							Fullscreen = reader.ReadBoolean();
							WindowWidth = reader.ReadInt32();
							WindowHeight = reader.ReadInt32();
							// A zero saved window size falls back to the resolution chosen by
							// SetDefaults.
							if (WindowWidth == 0 || WindowHeight == 0)
							{
								WindowWidth = DefaultWidth;
								WindowHeight = DefaultHeight;
							}
							FullscreenWidth = reader.ReadInt32();
							FullscreenHeight = reader.ReadInt32();
							// A zero fullscreen size keeps those zeros but forces windowed mode
							// instead.
							if (FullscreenWidth == 0 || FullscreenHeight == 0)
							{
								Fullscreen = false;
							}
							Antialiasing = reader.ReadInt32();
							VSync = reader.ReadBoolean();
							ParticleQuality = (ParticleQuality)reader.ReadInt32();
							PostprocessQuality = (PostprocessQuality)reader.ReadInt32();
							Orientation = (Orientation)reader.ReadInt32();
							Adapter = reader.ReadInt32();
							break;
					}
					}
					catch (EndOfStreamException)
					{
						// A truncated file resets everything to defaults, undoing any fields
						// already read from it.
						SetDefaults();
					}
				}
			}
		}
	}
}
