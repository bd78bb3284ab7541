/*
 * Reads a standalone material: an effect name, named Vector4 constants, then textures, each with
 * an explicit slot index.
 */
namespace Procyon.Assets.Readers
{
	using System;
	using System.IO;

	using Procyon.Graphics;

	using DallaLio.Assets;
	using DallaLio.Link;

	/// <summary>
	/// Lists no extra types, so only Material resolves to this reader.
	/// </summary>
	[DallaLio.Assets.ContentReader(new Type[] { })]
	internal class MaterialReader : IContentReader<Material>
	{
		public Material Read(string filename, BinaryReader reader, ContentZone zone)
		{
			Material material = new Material();
			string effectName = reader.ReadString();
			material.Effect = ProcyonGame.Loader.LoadEffect(effectName, zone);
			int constantCount = reader.ReadInt32();
			material.Constants = new Material.ConstAssignment[constantCount];
			for (int index = 0; index < constantCount; ++index)
			{
				Material.ConstAssignment constAssignment = new Material.ConstAssignment();
				constAssignment.Name = reader.ReadString();
				constAssignment.Value = reader.ReadVector4();
				material.Constants[index] = constAssignment;
			}
			int textureCount = reader.ReadInt32();
			material.Textures = new Material.TextureAssignment[textureCount];
			for (int index = 0; index < textureCount; ++index)
			{
				Material.TextureAssignment textureAssignment = new Material.TextureAssignment();
				textureAssignment.Index = reader.ReadInt32();
				string textureName = reader.ReadString();
				// Textures of a common material go to the common cache; others go to the loader's
				// current zone.
				textureAssignment.Texture = ProcyonGame.Loader.Load<Texture>(textureName, zone == ContentZone.Common);
				// Two per-texture flags are read and discarded so the stream stays aligned with
				// the next texture entry.
				reader.ReadBoolean();
				reader.ReadBoolean();
				material.Textures[index] = textureAssignment;
			}
			return material;
		}
	}
}
