/*
 * Builds a Model by loading the mesh it names, choosing a material name for every mesh subset, and
 * then loading those materials. Default names come from each mesh subset's material name, passed
 * through a fixed mapping table and prefixed with "Materials/". Remap records read from the stream
 * then override entries, either by subset index or by matching the mesh's original material name.
 * Materials are loaded only after all remaps are applied, so a later remap of the same subset
 * wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

using DallaLio.Assets;

using Procyon.Graphics;

namespace Procyon.Assets.Readers
{
	[ContentReader()]
	class ModelReader : IContentReader<Model>
	{
		struct RemapSubset
		{
			public int Index;
			public string Src;
			public string Mat;
		}

		public Model Read(string filename, BinaryReader reader, ContentZone zone)
		{
			Model model = new Model();

			//load mesh
			string meshName = reader.ReadString();
			// The second argument is true only when reading for the Level zone.
			model.Mesh = ProcyonGame.Loader.Load<Mesh>(meshName, zone == ContentZone.Level);

			//set up model's subsets
			model.Subsets = new ModelSubset[model.Mesh.Subsets.Length];
			string[] materialList = new string[model.Mesh.Subsets.Length];
			for (int i = 0; i < model.Subsets.Length; i++)
			{
				model.Subsets[i] = new ModelSubset();
				model.Subsets[i].Model = model;
				model.Subsets[i].Index = i;


				//build default material name
				string materialName = model.Mesh.Subsets[i].MaterialName;
				// Names not in the table pass through unchanged; "Light" becomes
				// "Materials/EnemyHullBright", while "Glass" becomes "Materials/Glass".
				switch (materialName)
				{
					case "Default": materialName = "EnemyHull"; break;
					case "Dark": materialName = "EnemyHullDark"; break;
					case "Light": case "Bright": materialName = "EnemyHullBright"; break;
					case "PinkGlow": materialName = "PurpleGlow"; break;
				}

				materialList[i] = "Materials/" + materialName;
			}

			//remap materials
			List<RemapSubset> remaps = new List<RemapSubset>();
			int remapCount = reader.ReadInt32();
			for (int i = 0; i < remapCount; i++)
			{
				RemapSubset remap = new RemapSubset();
				remap.Index = reader.ReadInt32();
				remap.Src = reader.ReadString();
				remap.Mat = reader.ReadString();
				remaps.Add(remap);
			}

			//apply remaps
			foreach (RemapSubset remap in remaps)
			{
				// An index of -1, or one at or beyond the subset count, falls back to matching Src
				// against the mesh's unmapped material names; remapped names are stored as given,
				// without the "Materials/" prefix.
				if (remap.Index != -1 && remap.Index < model.Subsets.Length)
				{
					materialList[remap.Index] = remap.Mat;
				}
				else if (!string.IsNullOrEmpty(remap.Src))
				{
					for (int i = 0; i < model.Mesh.Subsets.Length; i++)
					{
						if (model.Mesh.Subsets[i].MaterialName == remap.Src)
						{
							materialList[i] = remap.Mat;
						}
					}
				}
			}

			//get materials
			for (int i = 0; i < model.Subsets.Length; i++)
			{
				model.Subsets[i].Material = ProcyonGame.Loader.Load<Material>(materialList[i]);
			}
			return model;
		}
	}
}
