/*
 * Applies shader passes and their constants straight to the render device, with no deferred state.
 * Begin selects a pass and changes only the render states in which that pass differs from the
 * defaults (clockwise culling, depth test and depth write on, colour write on, no alpha mode). It
 * then binds the pass's samplers and shaders. The SetValue overloads look a name up in the pass's
 * vertex and pixel register maps and write the value to whichever shader stages declare it. End
 * restores the states that Begin changed, so calls must follow the order Begin, any SetValue
 * calls, then End.
 */
using System;
using System.Collections.Generic;
using DallaLio;
using DallaLio.Utility;
using ProcyonPlatform.Math;
using Link = DallaLio.Link;
using SysTexture = RenmeFen.Graphics.Texture;
using RenmeFen.Graphics;

namespace Procyon.Graphics {

	class Effect : ListItem<Effect>, IDisposable, Link.IEffect {
		public enum SamplerType { TwoD, Cube };

		/// <summary>
		/// Describes one pass. The register maps link constant names to shader registers for each
		/// stage, and samplersByName gives each texture's register and filter and address modes.
		/// </summary>
		public class Pass {
			public string Name;
			public CullMode CullMode = CullMode.CW;
			public AlphaMode AlphaMode;
			public bool ZEnable = true;
			public bool ZWriteEnable = true;
			public bool ColorWrite = true;
			public string Target = "";
			public byte[] psBytes, vsBytes;
			public Dictionary<string, int> vsVarsByName = new Dictionary<string, int>();
			public Dictionary<string, int> vsVarsBySemantic = new Dictionary<string, int>();
			public Dictionary<string, int> psVarsByName = new Dictionary<string, int>();
			public Dictionary<string, int> psVarsBySemantic = new Dictionary<string, int>();
			public Dictionary<string, Sampler> samplersByName = new Dictionary<string, Sampler>();
			public VertexShader vs;
			public PixelShader ps;
		}

		public struct Sampler {
			public int Register;
			public FilterMode FilterMode;
			public AddressMode AddressMode;
			public float Scale;
			public bool Hdr;
		};

		public string Name;
		public Pass[] Passes;
		public SortBuckets bucket;
		public SortBuckets SortBucket { get { return bucket; } }
		public Material MaterialList;

		int currentPassIndex;
		Pass currentPass;

		bool begun;

		public Effect() {
		}

		public void Dispose() {
		}

		public void SetValue(string name, SysTexture texture) {
			if (!begun)
				throw new Exception("Can't set value when effect hasn't been begun!");
			int register;
			// The names texture0 to texture2 map directly to registers 0 to 2. Any other name must
			// be a sampler of the current pass, or the dictionary indexer throws
			// KeyNotFoundException.
			if (name == "texture0") register = 0; 
			else if (name == "texture1") register = 1;
			else if (name == "texture2") register = 2;
			else register = currentPass.samplersByName[name].Register;
			if (register >= 0) {
				ProcyonGame.Renderer.device.SetTexture(register, texture);
				// After binding the texture, reapplies the filter and address modes of every
				// sampler declared on that register.
				foreach (var x in currentPass.samplersByName) {
					var s = x.Value;
					if (s.Register == register)
						ProcyonGame.Renderer.device.SetSamplerState(s.Register, s.FilterMode, s.AddressMode);
				}
			}
		}
		
		public void SetValue(string name, float v) {
			if (!begun)
				throw new Exception("Can't set value when effect hasn't been begun!");
			var v4 = new Vector4(v);
			int vsReg = -1;
			// A name missing from a stage's map leaves that stage's register at -1, so the value
			// is dropped without an error. A name found in both maps is written to both stages.
			if (!currentPass.vsVarsByName.TryGetValue(name, out vsReg))
				vsReg = -1;
			int psReg = -1;
			if (!currentPass.psVarsByName.TryGetValue(name, out psReg))
				psReg = -1;
			if (vsReg >= 0) ProcyonGame.Renderer.device.SetVertexShaderConstant(vsReg, v4);
			if (psReg >= 0) ProcyonGame.Renderer.device.SetPixelShaderConstant(psReg, v4);
		}
		public void SetValue(string name, Vector2 v) {
			if (!begun)
				throw new Exception("Can't set value when effect hasn't been begun!");
			// The smaller vector types are widened to a Vector4 with zero padding, because each
			// constant register holds four components.
			var v4 = new Vector4(v, 0, 0);
			int vsReg = -1;
			if (!currentPass.vsVarsByName.TryGetValue(name, out vsReg))
				vsReg = -1;
			int psReg = -1;
			if (!currentPass.psVarsByName.TryGetValue(name, out psReg))
				psReg = -1;
			if (vsReg >= 0) ProcyonGame.Renderer.device.SetVertexShaderConstant(vsReg, v4);
			if (psReg >= 0) ProcyonGame.Renderer.device.SetPixelShaderConstant(psReg, v4);
		}
		public void SetValue(string name, Vector3 v) {
			if (!begun)
				throw new Exception("Can't set value when effect hasn't been begun!");
			var v4 = new Vector4(v, 0);
			int vsReg = -1;
			if (!currentPass.vsVarsByName.TryGetValue(name, out vsReg))
				vsReg = -1;
			int psReg = -1;
			if (!currentPass.psVarsByName.TryGetValue(name, out psReg))
				psReg = -1;
			if (vsReg >= 0) ProcyonGame.Renderer.device.SetVertexShaderConstant(vsReg, v4);
			if (psReg >= 0) ProcyonGame.Renderer.device.SetPixelShaderConstant(psReg, v4);
		}
		public void SetValue(string name, Vector4 v) {
			if (!begun)
				throw new Exception("Can't set value when effect hasn't been begun!");
			int vsReg = -1;
			if (!currentPass.vsVarsByName.TryGetValue(name, out vsReg))
				vsReg = -1;
			int psReg = -1;
			if (!currentPass.psVarsByName.TryGetValue(name, out psReg))
				psReg = -1;
			if (vsReg >= 0) ProcyonGame.Renderer.device.SetVertexShaderConstant(vsReg, v);
			if (psReg >= 0) ProcyonGame.Renderer.device.SetPixelShaderConstant(psReg, v);
		}
		public void SetValue(string name, Vector4[] v) {
			if (!begun)
				throw new Exception("Can't set value when effect hasn't been begun!");
			int vsReg = -1;
			if (!currentPass.vsVarsByName.TryGetValue(name, out vsReg))
				vsReg = -1;
			int psReg = -1;
			if (!currentPass.psVarsByName.TryGetValue(name, out psReg))
				psReg = -1;
			if (vsReg >= 0) ProcyonGame.Renderer.device.SetVertexShaderConstant(vsReg, v);
			if (psReg >= 0) ProcyonGame.Renderer.device.SetPixelShaderConstant(psReg, v);
		}
		public void SetValue(string name, Matrix v) {
			if (!begun)
				throw new Exception("Can't set value when effect hasn't been begun!");
			// The matrix is transposed before upload, and the constant is written starting at the
			// register found for its name.
			var colMajor = Matrix.Transpose(v);
			int vsReg = -1;
			if (!currentPass.vsVarsByName.TryGetValue(name, out vsReg))
				vsReg = -1;
			int psReg = -1;
			if (!currentPass.psVarsByName.TryGetValue(name, out psReg))
				psReg = -1;
			if (vsReg >= 0) ProcyonGame.Renderer.device.SetVertexShaderConstant(vsReg, colMajor);
			if (psReg >= 0) ProcyonGame.Renderer.device.SetPixelShaderConstant(psReg, colMajor);
		}

		/// <summary>
		/// Empty because every SetValue already writes to the device, so callers such as BeamSystem
		/// can still call it.
		/// </summary>
		public void CommitChanges() {}

		public void Begin(int which) {
			currentPassIndex = which;
			begun = true;
			currentPass = Passes[which];
			// Begin sets state only where the pass differs from the defaults, which assumes that
			// the device holds the defaults when Begin is called.
			if (!currentPass.ZEnable)
				ProcyonGame.Renderer.device.SetZEnable(false);
			if (!currentPass.ZWriteEnable)
				ProcyonGame.Renderer.device.SetZWrite(false);
			if (!currentPass.ColorWrite)
				ProcyonGame.Renderer.device.SetColorWrite(false);
			if (currentPass.CullMode != CullMode.CW)
				ProcyonGame.Renderer.device.SetCullMode(currentPass.CullMode);
			if (currentPass.AlphaMode != AlphaMode.None)
				ProcyonGame.Renderer.device.SetAlphaMode(currentPass.AlphaMode);
			foreach (var kv in currentPass.samplersByName) {
				var s = kv.Value;
				if (s.Register >= 0)
					ProcyonGame.Renderer.device.SetSamplerState(s.Register, s.FilterMode, s.AddressMode);
			}
			ProcyonGame.Renderer.device.SetVertexShader(currentPass.vs);
			ProcyonGame.Renderer.device.SetPixelShader(currentPass.ps);
		}

		public void End() {
			End(true);
		}

		/// <summary>
		/// Must follow Begin, because it reads the current pass and then clears it. It resets
		/// exactly the states that Begin changed.
		/// </summary>
		public void End(bool cleanup) {
			begun = false;
			if (!currentPass.ZEnable)
				ProcyonGame.Renderer.device.SetZEnable(true);
			if (!currentPass.ZWriteEnable)
				ProcyonGame.Renderer.device.SetZWrite(true);
			if (!currentPass.ColorWrite)
				ProcyonGame.Renderer.device.SetColorWrite(true);
			if (currentPass.AlphaMode != AlphaMode.None)
				ProcyonGame.Renderer.device.SetAlphaMode(AlphaMode.None);
			if (currentPass.CullMode != CullMode.CW)
				ProcyonGame.Renderer.device.SetCullMode(CullMode.CW);
			currentPass = null;
		}

	};
}
