/*
 * Loads a texture in two stages: Read parses the header and every mip level's bytes into a
 * TextureRenderAction and passes it to the renderer through AddAction, and DoRenderAction creates
 * the device texture and copies the data into it. The returned Texture is the action's own
 * instance, so the caller holds it at once but it has no InternalTexture until DoRenderAction
 * runs. Name, format, dimensions and level count travel from the file header to the device call
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using DallaLio.Assets;
using DallaLio.Link;
using Procyon.Graphics;

namespace Procyon.Assets.Readers
{
	[ContentReader(typeof(Texture))]
	class TextureReader : IContentReader<ITexture>
	{
		enum TextureType
		{
			TwoDimensional,
			Cube,
			Volume
		}

		class MipLevel
		{
			public int blockPitch;
			public int blockHeight;
			public byte[] data;

			public MipLevel( int blockPitch, int blockHeight, byte[] data )
			{
				this.blockPitch = blockPitch;
				this.blockHeight = blockHeight;
				this.data = data;
			}
		}

		class TextureSurface
		{
			public List<MipLevel> MipLevels = new List<MipLevel>();
		}

		/// <summary>
		/// Carries the parsed header and pixel data from Read to DoRenderAction.
		/// </summary>
		class TextureRenderAction : IRenderAction
		{
			public int Width, Height, Depth;
			public RenmeFen.Graphics.TextureFormat Format;
			public TextureType Type;
			public int Levels;
			public List<TextureSurface> Surfaces = new List<TextureSurface>();
			public string Name;

			public Texture Texture = new Texture();

			public void DoRenderAction()
			{
				Texture.Name = this.Name;

				Renderer r = ProcyonGame.Renderer;

				//create a new texture
				switch (this.Type)
				{
					// Cube textures use only Width as their size; Depth is used only for volume
					// textures.
					case TextureType.TwoDimensional: Texture.InternalTexture = RenmeFen.Graphics.Texture.Create2D(r.device, Width, Height, Levels, Format); break;
					case TextureType.Cube: Texture.InternalTexture = RenmeFen.Graphics.Texture.CreateCube(r.device, Width, Levels, Format); break;
					case TextureType.Volume: Texture.InternalTexture = RenmeFen.Graphics.Texture.CreateVolume(r.device, Width, Height, Depth, Levels, Format); break;
				}

				//copy the mip data
				for (int i = 0; i < this.Surfaces.Count; i++)
				{
					// Surface index i is the cube face for cube textures and 0 otherwise; j is the
					// mip level in file order.
					for (int j = 0; j < this.Surfaces[i].MipLevels.Count; j++)
					{
						MipLevel level = this.Surfaces[i].MipLevels[j];
						Texture.InternalTexture.SetLevelData(i, j, level.blockPitch, level.blockHeight, level.data);
					}
				}
			}
		}

		public ITexture Read(string filename, BinaryReader reader, ContentZone zone)
		{
			TextureRenderAction action = new TextureRenderAction();

			action.Name = filename;

			//header
			action.Width = reader.ReadInt32();
			action.Height = reader.ReadInt32();
			action.Depth = reader.ReadInt32();
			action.Format = (RenmeFen.Graphics.TextureFormat)reader.ReadInt32();
			action.Type = (TextureType)reader.ReadInt32();
			action.Levels = reader.ReadInt32();

			//data
			int surfaceCount = action.Type == TextureType.Cube ? 6 : 1;
			for (int surface = 0; surface < surfaceCount; surface++)
			{
				TextureSurface texSurf = new TextureSurface();
		
				for (int level = 0; level < action.Levels; level++)
				{
					// Each mip record is block pitch, block height and a byte count, followed by
					// that many bytes of data.
					int blockPitch = reader.ReadInt32();
					int blockHeight = reader.ReadInt32();
					int levelByteCount = reader.ReadInt32();

					byte[] data = reader.ReadBytes(levelByteCount);

					MipLevel textureLevel = new MipLevel(blockPitch, blockHeight, data);
					texSurf.MipLevels.Add(textureLevel);

				}
				action.Surfaces.Add(texSurf);
			}

			//set render action
			ProcyonGame.Renderer.AddAction(action);
			return action.Texture;
		}
	}
}
