/*
 * Reads a compiled effect: a sort bucket, then passes with render states, vertex and pixel shader
 * variable registers, samplers and shader bytecode. Shader objects are not created here. A render
 * action queued at the end turns each pass's bytecode into VertexShader and PixelShader objects
 * later, so passes hold bytes but no shaders until it runs.
 */
namespace Procyon.Assets.Readers
{
	using System;
	using System.IO;

	using Procyon.Graphics;
	using DallaLio.Assets;
	using DallaLio.Link;
	using RenmeFen.Graphics;

	[DallaLio.Assets.ContentReader(new Type[] { typeof(IEffect) })]
	internal class EffectReader : IContentReader<Effect>
	{
		private class NewEffectReaderAction : IRenderAction
		{
			private Effect effect;

			public NewEffectReaderAction(Effect effect)
			{
				this.effect = effect;
			}

			public void DoRenderAction()
			{
				foreach (Effect.Pass pass in this.effect.Passes)
				{
					pass.vs = new VertexShader(ProcyonGame.Renderer.device, pass.vsBytes);
					pass.ps = new PixelShader(ProcyonGame.Renderer.device, pass.psBytes);
				}
			}
		}

		public Effect Read(string filename, BinaryReader reader, ContentZone zone)
		{
			Effect effect = new Effect();
			// The bucket is stored as the enum member's name; an unknown name makes Enum.Parse
			// throw.
			effect.bucket = (SortBuckets)Enum.Parse(typeof (SortBuckets), reader.ReadString());
			effect.Passes = new Effect.Pass[reader.ReadInt32()];
			for (int passIndex = 0; passIndex < effect.Passes.Length; ++passIndex)
			{
				Effect.Pass pass = new Effect.Pass();
				effect.Passes[passIndex] = pass;
				pass.Name = reader.ReadString();
				pass.AlphaMode = (AlphaMode)reader.ReadInt32();
				pass.CullMode = (CullMode)reader.ReadInt32();
				pass.ZEnable = reader.ReadBoolean();
				pass.ZWriteEnable = reader.ReadBoolean();
				pass.ColorWrite = reader.ReadBoolean();
				pass.Target = reader.ReadString();
				int vsVarCount = reader.ReadInt32();
				for (int index = 0; index < vsVarCount; ++index)
				{
					string key = reader.ReadString();
					string semantic = reader.ReadString();
					int register = reader.ReadInt32();
					// Every variable is findable by name, but only those with a non-blank semantic
					// are also indexed by semantic. A repeated name or semantic makes Add throw.
					pass.vsVarsByName.Add(key, register);
					if (!string.IsNullOrWhiteSpace(semantic))
						pass.vsVarsBySemantic.Add(semantic, register);
				}
				int vsByteCount = reader.ReadInt32();
				pass.vsBytes = reader.ReadBytes(vsByteCount);
				int samplerCount = reader.ReadInt32();
				for (int index = 0; index < samplerCount; ++index)
				{
					string key = reader.ReadString();
					Effect.Sampler sampler = new Effect.Sampler();
					sampler.AddressMode = (AddressMode)reader.ReadInt32();
					sampler.FilterMode = (FilterMode)reader.ReadInt32();
					sampler.Register = reader.ReadInt32();
					sampler.Scale = reader.ReadSingle();
					sampler.Hdr = reader.ReadBoolean();
					// Samplers are keyed by name; the register read for each is kept inside the
					// sampler.
					pass.samplersByName.Add(key, sampler);
				}
				int psVarCount = reader.ReadInt32();
				for (int index = 0; index < psVarCount; ++index)
				{
					string key = reader.ReadString();
					string semantic = reader.ReadString();
					int register = reader.ReadInt32();
					pass.psVarsByName.Add(key, register);
					if (!string.IsNullOrWhiteSpace(semantic))
						pass.psVarsBySemantic.Add(semantic, register);
				}
				int psByteCount = reader.ReadInt32();
				pass.psBytes = reader.ReadBytes(psByteCount);
			}
			ProcyonGame.Renderer.AddAction(new EffectReader.NewEffectReaderAction(effect));
			// The name is the path given to Load, which for LoadEffect includes the Techniques/
			// prefix.
			effect.Name = filename;
			return effect;
		}
	}
}
