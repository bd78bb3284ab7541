/*
 * Drives a Direct3D 9 device. Set creates or resets it from the presentation parameters kept in
 * d3dpp, calls each resettable before and after, and takes the back buffer and depth surfaces as
 * default targets. Draw calls open a scene lazily, and Present closes it, shows the frame and runs
 * queued releases. Vertex declarations are built by reflection from a vertex type's static
 * Elements and Stride. They are cached per type or per type pair until a full rebuild or disposal
 * releases them. Static members create a temporary Direct3D object, so adapters can be queried
 * before any device exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using ProcyonPlatform.Math;

namespace RenmeFen.Graphics
{
	public partial class GraphicsDevice
	{
		/// <summary>
		/// PCI vendor id compared with each adapter's identifier in AreAnyIntelGpu.
		/// </summary>
		const uint IntelVendorId = 0x8086;

		/// <summary>
		/// Applies the settings. The first call, or a change of adapter, builds a new device (a full
		/// rebuild); later calls reset the existing one. Every resettable drops its device objects
		/// first and recreates them afterwards. A windowed back buffer takes the window's client
		/// size, so width and height only count in fullscreen. Returns false if the device refuses
		/// the settings; the next Set tries again.
		/// </summary>
		public unsafe bool Set(bool fullscreen, int adapter, int width, int height, int numSamples, bool vSync)
		{
			// Queued releases run before the device is reset or replaced.
			RunReleasers();
			if (d3d9 == null)
			{
				// The Direct3D object is created once and kept across later calls. If creation
				// fails, Set returns false and leaves it null for the next try.
				d3d9 = Module1.Direct3DCreate9(Module1.D3D_SDK_VERSION);
				if (d3d9 == null)
					return false;
			}
			// An out-of-range adapter returns false before any state has changed.
			if (adapter < 0 || adapter >= (int)d3d9->GetAdapterCount())
				return false;

			// With device 0 in use, calling Set for adapter 1 builds a new device even when every
			// other setting is the same.
			bool fullRebuild = (device == null || adapter != this.adapter);
			// An adapter that lacks shader model 3.0 makes Set throw rather than return false.
			if (fullRebuild)
				CheckCaps(adapter);

			_D3DDISPLAYMODE mode;
			// The desktop mode gives the fullscreen refresh rate, and refreshRate stores it after
			// success.
			d3d9->GetAdapterDisplayMode((uint)adapter, &mode);

			d3dpp->Windowed = fullscreen ? 0 : 1;
			d3dpp->BackBufferWidth = fullscreen ? width : renderWindow.ClientWidth;
			d3dpp->BackBufferHeight = fullscreen ? height : renderWindow.ClientHeight;
			// In windowed mode, D3DFMT_UNKNOWN lets the back buffer take the current desktop
			// format.
			d3dpp->BackBufferFormat = fullscreen ? _D3DFORMAT.D3DFMT_X8R8G8B8 : _D3DFORMAT.D3DFMT_UNKNOWN;
			d3dpp->BackBufferCount = 1;
			// A count of 0 or 1 means no multisampling.
			d3dpp->MultiSampleType = numSamples > 1 ? numSamples : 0;
			d3dpp->MultiSampleQuality = 0;
			d3dpp->SwapEffect = Module1.D3DSWAPEFFECT_DISCARD;
			d3dpp->hDeviceWindow = renderWindow.Handle;
			d3dpp->EnableAutoDepthStencil = 1;
			d3dpp->AutoDepthStencilFormat = _D3DFORMAT.D3DFMT_D24S8;
			d3dpp->Flags = 0;
			// A windowed device must request a refresh rate of 0. Fullscreen uses the desktop's
			// current rate.
			d3dpp->FullScreen_RefreshRateInHz = fullscreen ? (int)mode.RefreshRate : 0;
			// Interval one waits for the vertical retrace, which is vsync. Immediate presents
			// without waiting.
			d3dpp->PresentationInterval = vSync ? Module1.D3DPRESENT_INTERVAL_ONE : Module1.D3DPRESENT_INTERVAL_IMMEDIATE;

			// Each resettable receives the fullRebuild flag, so it can tell a reset from a new
			// device.
			foreach (Resettable resettable in resettables)
				resettable.PreReset(fullRebuild);
			// The held back buffer and depth surfaces are released before the reset. They are
			// fetched again only after it succeeds.
			ReleaseDefaultTargets();
			// Clearing begun makes the next draw call open a fresh scene on the new or reset
			// device.
			begun = false;
			CurrentRenderTarget = null;

			int hr;
			if (fullRebuild)
			{
				// Declarations belong to the old device. They are released here, and
				// GetDeclaration rebuilds them on demand.
				ReleaseDeclarations();
				if (device != null)
				{
					((IUnknown *) device)->Release();
					device = null;
				}
				IDirect3DDevice9 * created = null;
				hr = d3d9->CreateDevice((uint)adapter, _D3DDEVTYPE.D3DDEVTYPE_HAL, renderWindow.Handle,
					Module1.D3DCREATE_HARDWARE_VERTEXPROCESSING, d3dpp, &created);
				device = created;
			}
			else
				hr = device->Reset(d3dpp);
			// On failure PostReset is not called, and the default targets stay released until a
			// later Set succeeds.
			if (hr < 0)
				return false;

			// The adapter is recorded only after success, so a failed switch to another adapter is
			// still a full rebuild on the next Set.
			this.adapter = adapter;
			refreshRate = mode.RefreshRate;
			supportsHdr = HdrSupported(d3d9, (uint)adapter);
			IDirect3DSurface9 * surface = null;
			// Both getters add a reference to the surface, and ReleaseDefaultTargets later drops
			// it.
			device->GetBackBuffer(0, 0, 0, &surface);
			defaultColorTarget = surface;
			surface = null;
			device->GetDepthStencilSurface(&surface);
			defaultDepthTarget = surface;

			// PostReset runs only once the device and the default targets exist again.
			foreach (Resettable resettable in resettables)
				resettable.PostReset();
			return true;
		}

		/// <summary>
		/// Instanced drawing needs shader model 3.0.
		/// </summary>
		unsafe void CheckCaps(int adapter)
		{
			_D3DCAPS9 caps;
			// The low 16 bits of each version hold the major and minor numbers, so 0x0300 means
			// 3.0. A failed caps query also throws.
			if (d3d9->GetDeviceCaps((uint)adapter, _D3DDEVTYPE.D3DDEVTYPE_HAL, &caps) < 0
				|| (caps.VertexShaderVersion & 0xFFFF) < 0x0300 || (caps.PixelShaderVersion & 0xFFFF) < 0x0300)
				throw new GraphicsCapsException("Shader model 3.0 is required.");
		}

		/// <summary>
		/// The device needs Set again: it has been lost and can now be reset, or none exists.
		/// </summary>
		public unsafe bool NeedReset
		{
			// A device that is lost but not yet resettable makes both NeedReset and CanRender
			// false, so the caller waits.
			get { return device == null || device->TestCooperativeLevel() == Module1.D3DERR_DEVICENOTRESET; }
		}

		public unsafe bool CanRender
		{
			// Rendering is allowed only while the cooperative level reports D3D_OK.
			get { return device != null && device->TestCooperativeLevel() == Module1.D3D_OK; }
		}

		/// <summary>
		/// Ends the frame's scene and shows it, then runs the releases queued by other threads.
		/// </summary>
		public unsafe void Present()
		{
			// EndScene runs only if a draw call began a scene. A frame with no draws still
			// presents.
			if (begun)
			{
				device->EndScene();
				begun = false;
			}
			device->Present(null, null, IntPtr.Zero, null);
			RunReleasers();
		}

		/// <summary>
		/// Draw calls open the scene on first use; Present closes it.
		/// </summary>
		unsafe void BeginScene()
		{
			if (!begun)
			{
				device->BeginScene();
				begun = true;
			}
		}

		public unsafe void Clear(Color color, float depth, ClearFlags flags)
		{
			// The flags are passed through unchanged, and the stencil is always cleared to 0.
			device->Clear(0, null, (uint)flags, color.PackedValue, depth, 0);
		}

		public unsafe void SetViewport(int x, int y, int width, int height, float minDepth, float maxDepth)
		{
			_D3DVIEWPORT9 viewport;
			viewport.X = (uint)x;
			viewport.Y = (uint)y;
			viewport.Width = (uint)width;
			viewport.Height = (uint)height;
			viewport.MinZ = minDepth;
			viewport.MaxZ = maxDepth;
			device->SetViewport(&viewport);
		}

		/// <summary>
		/// Null goes back to the back buffer and its depth buffer.
		/// </summary>
		public unsafe void SetRenderTarget(RenderTarget target)
		{
			if (target == null)
			{
				// Null restores the surfaces that Set captured after the last successful reset.
				device->SetRenderTarget(0, defaultColorTarget);
				device->SetDepthStencilSurface(defaultDepthTarget);
			}
			else
				target.SetAsTarget(device);
			// CurrentRenderTarget mirrors the bound target, and null stands for the back buffer.
			CurrentRenderTarget = target;
		}

		/// <summary>
		/// The second buffer, when given, feeds per-instance data on stream 1 under a declaration
		/// joining both vertex types.
		/// </summary>
		public unsafe void SetVertexBuffers(VertexBuffer vertices, VertexBuffer instances)
		{
			if (vertices == null)
			{
				// Null unbinds both streams and leaves the current declaration in place.
				device->SetStreamSource(0, null, 0, 0);
				device->SetStreamSource(1, null, 0, 0);
				return;
			}
			if (instances == null)
			{
				// Stream 1 is unbound so that instance data left over from an earlier draw is not
				// read.
				device->SetVertexDeclaration(vertices.decl);
				device->SetStreamSource(1, null, 0, 0);
			}
			else
			{
				// The combined declaration is cached per vertex and instance type pair.
				device->SetVertexDeclaration((IDirect3DVertexDeclaration9 *) GetDeclaration(vertices.vertexType, instances.vertexType));
				device->SetStreamSource(1, instances.vb, 0, (uint)instances.stride);
			}
			device->SetStreamSource(0, vertices.vb, 0, (uint)vertices.stride);
		}

		public unsafe void SetIndices(IndexBuffer indices)
		{
			device->SetIndices(indices != null ? indices.ib : null);
		}

		public unsafe void SetTexture(int stage, Texture texture)
		{
			// The texture is prepared before binding, and null unbinds the stage.
			if (texture != null)
				texture.PrepareForRender();
			device->SetTexture((uint)stage, texture != null ? texture.tex : null);
		}

		/// <summary>
		/// The filter applies to magnification, minification and mipmaps; the address mode to all
		/// three coordinates.
		/// </summary>
		public unsafe void SetSamplerState(int sampler, FilterMode filter, AddressMode address)
		{
			// FilterMode and AddressMode values are passed to Direct3D as they are, without
			// conversion.
			device->SetSamplerState((uint)sampler, _D3DSAMPLERSTATETYPE.D3DSAMP_MAGFILTER, (uint)filter);
			device->SetSamplerState((uint)sampler, _D3DSAMPLERSTATETYPE.D3DSAMP_MINFILTER, (uint)filter);
			device->SetSamplerState((uint)sampler, _D3DSAMPLERSTATETYPE.D3DSAMP_MIPFILTER, (uint)filter);
			device->SetSamplerState((uint)sampler, _D3DSAMPLERSTATETYPE.D3DSAMP_ADDRESSU, (uint)address);
			device->SetSamplerState((uint)sampler, _D3DSAMPLERSTATETYPE.D3DSAMP_ADDRESSV, (uint)address);
			device->SetSamplerState((uint)sampler, _D3DSAMPLERSTATETYPE.D3DSAMP_ADDRESSW, (uint)address);
		}

		public unsafe void SetVertexShader(VertexShader shader)
		{
			device->SetVertexShader(shader != null ? shader.shader : null);
		}

		public unsafe void SetPixelShader(PixelShader shader)
		{
			device->SetPixelShader(shader != null ? shader.shader : null);
		}

		public unsafe void SetVertexShaderConstant(int register, Vector4 value)
		{
			// One register is four floats, so the Vector4 fills exactly one register.
			device->SetVertexShaderConstantF((uint)register, (float *) &value, 1);
		}

		public unsafe void SetVertexShaderConstant(int register, Vector4[] values)
		{
			// The array is pinned for the call, and each element fills one register starting at
			// register.
			fixed (Vector4 * p = values)
				device->SetVertexShaderConstantF((uint)register, (float *) p, (uint)values.Length);
		}

		/// <summary>
		/// Four registers, one per row as stored.
		/// </summary>
		public unsafe void SetVertexShaderConstant(int register, Matrix value)
		{
			// The matrix's 16 floats fill four consecutive registers in memory order, with no
			// transpose.
			device->SetVertexShaderConstantF((uint)register, (float *) &value, 4);
		}

		public unsafe void SetPixelShaderConstant(int register, Vector4 value)
		{
			device->SetPixelShaderConstantF((uint)register, (float *) &value, 1);
		}

		public unsafe void SetPixelShaderConstant(int register, Vector4[] values)
		{
			fixed (Vector4 * p = values)
				device->SetPixelShaderConstantF((uint)register, (float *) p, (uint)values.Length);
		}

		public unsafe void SetPixelShaderConstant(int register, Matrix value)
		{
			device->SetPixelShaderConstantF((uint)register, (float *) &value, 4);
		}

		public unsafe void SetZEnable(bool enable)
		{
			device->SetRenderState(_D3DRENDERSTATETYPE.D3DRS_ZENABLE, enable ? 1u : 0u);
		}

		public unsafe void SetZWrite(bool enable)
		{
			device->SetRenderState(_D3DRENDERSTATETYPE.D3DRS_ZWRITEENABLE, enable ? 1u : 0u);
		}

		/// <summary>
		/// All four channels, or none.
		/// </summary>
		public unsafe void SetColorWrite(bool enable)
		{
			// 0xF sets the red, green, blue and alpha write bits.
			device->SetRenderState(_D3DRENDERSTATETYPE.D3DRS_COLORWRITEENABLE, enable ? 0xFu : 0u);
		}

		public unsafe void SetCullMode(CullMode mode)
		{
			device->SetRenderState(_D3DRENDERSTATETYPE.D3DRS_CULLMODE, (uint)mode);
		}

		public unsafe void SetAlphaMode(AlphaMode mode)
		{
			// Only the enable flag is set here; this method leaves the blend factors untouched.
			device->SetRenderState(_D3DRENDERSTATETYPE.D3DRS_ALPHABLENDENABLE, mode == AlphaMode.None ? 0u : 1u);
		}

		public unsafe void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
		{
			BeginScene();
			device->DrawPrimitive((_D3DPRIMITIVETYPE)primitiveType, (uint)startVertex, (uint)primitiveCount);
		}

		public unsafe void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount)
		{
			BeginScene();
			device->DrawIndexedPrimitive((_D3DPRIMITIVETYPE)primitiveType, baseVertex, (uint)minVertexIndex, (uint)numVertices, (uint)startIndex, (uint)primitiveCount);
		}

		/// <summary>
		/// Draws the indexed geometry once per instance, taking stream 1 once per instance; stream
		/// frequencies are set back afterwards.
		/// </summary>
		public unsafe void DrawInstancedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount, int instanceCount)
		{
			BeginScene();
			// Stream 0 repeats the indexed geometry instanceCount times, and stream 1 advances one
			// element per instance. With 100 instances, the mesh is drawn 100 times from one call.
			device->SetStreamSourceFreq(0, Module1.D3DSTREAMSOURCE_INDEXEDDATA | (uint)instanceCount);
			device->SetStreamSourceFreq(1, Module1.D3DSTREAMSOURCE_INSTANCEDATA | 1);
			device->DrawIndexedPrimitive((_D3DPRIMITIVETYPE)primitiveType, baseVertex, (uint)minVertexIndex, (uint)numVertices, (uint)startIndex, (uint)primitiveCount);
			// A frequency of 1 restores ordinary drawing, so later non-instanced draws are not
			// repeated.
			device->SetStreamSourceFreq(0, 1);
			device->SetStreamSourceFreq(1, 1);
		}

		/// <summary>
		/// Draws from arrays without buffers; the vertex type needs static Elements and Stride like
		/// a vertex buffer's. The device leaves stream 0 and the index buffer unset afterwards.
		/// </summary>
		public unsafe void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, int minVertexIndex, int numVertices, int primitiveCount, T[] vertexData, ushort[] indexData)
			where T : struct
		{
			BeginScene();
			// The declaration lookup also stores T's stride in strideList, which the draw call
			// below reads.
			device->SetVertexDeclaration((IDirect3DVertexDeclaration9 *) GetDeclaration(typeof(T)));
			// The vertex array is pinned so the collector cannot move it while the device reads
			// from it.
			GCHandle vertices = GCHandle.Alloc(vertexData, GCHandleType.Pinned);
			try
			{
				fixed (ushort * indices = indexData)
					device->DrawIndexedPrimitiveUP((_D3DPRIMITIVETYPE)primitiveType, (uint)minVertexIndex, (uint)numVertices, (uint)primitiveCount,
						indices, _D3DFORMAT.D3DFMT_INDEX16, (void *) vertices.AddrOfPinnedObject(), (uint)strideList[typeof(T)]);
			}
			finally
			{
				// The pin is released in finally, even when the draw throws.
				vertices.Free();
			}
		}

		/// <summary>
		/// The declaration for a vertex type, made once from its static Elements and Stride.
		/// </summary>
		internal unsafe IntPtr GetDeclaration(Type vertexType)
		{
			IntPtr decl;
			// The first request for a type builds the declaration. Reflection reads the static
			// Elements and Stride members, whether public or not.
			if (!declList.TryGetValue(vertexType, out decl))
			{
				decl = CreateDeclaration(Elements(vertexType), null);
				declList.Add(vertexType, decl);
				// Only this single-type path records a stride. The pair overload caches its
				// declaration alone.
				strideList[vertexType] = (int) vertexType.GetProperty("Stride", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null);
			}
			return decl;
		}

		/// <summary>
		/// The declaration for per-vertex data on stream 0 and per-instance data on stream 1.
		/// </summary>
		internal unsafe IntPtr GetDeclaration(Type vertexType, Type instanceType)
		{
			TypePair key = new TypePair { vertexType = vertexType, instanceType = instanceType };
			IntPtr decl;
			if (!doubleDeclList.TryGetValue(key, out decl))
			{
				decl = CreateDeclaration(Elements(vertexType), Elements(instanceType));
				doubleDeclList.Add(key, decl);
			}
			return decl;
		}

		static VertexElement[] Elements(Type vertexType)
		{
			return (VertexElement[]) vertexType.GetProperty("Elements", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null, null);
		}

		unsafe IntPtr CreateDeclaration(VertexElement[] first, VertexElement[] second)
		{
			int count = first.Length + (second != null ? second.Length : 0);
			// One extra slot holds the terminating element, and the stack memory ends when the
			// method returns.
			_D3DVERTEXELEMENT9 * elements = stackalloc _D3DVERTEXELEMENT9[count + 1];
			for (int i = 0; i < count; i++)
			{
				bool isFirst = i < first.Length;
				VertexElement element = isFirst ? first[i] : second[i - first.Length];
				// The first array's elements go on stream 0 and the second's on stream 1. Each
				// offset is relative to its own stream's vertex.
				elements[i].Stream = (ushort)(isFirst ? 0 : 1);
				elements[i].Offset = (ushort)element.Offset;
				elements[i].Type = (byte)element.Type;
				elements[i].Method = (byte)element.Method;
				elements[i].Usage = (byte)element.Usage;
				elements[i].UsageIndex = (byte)element.UsageIndex;
			}
			// D3DDECL_END: stream 0xFF, type D3DDECLTYPE_UNUSED.
			elements[count].Stream = 0xFF;
			elements[count].Offset = 0;
			elements[count].Type = 17;
			elements[count].Method = 0;
			elements[count].Usage = 0;
			elements[count].UsageIndex = 0;

			IDirect3DVertexDeclaration9 * decl = null;
			if (device->CreateVertexDeclaration(elements, &decl) < 0)
				throw new InvalidOperationException("Could not create vertex declaration");
			// The returned pointer holds one reference, which ReleaseDeclarations drops.
			return (IntPtr)decl;
		}

		unsafe void ReleaseDeclarations()
		{
			// The caches are released and cleared, so the next GetDeclaration builds against the
			// current device.
			foreach (IntPtr decl in declList.Values)
				((IUnknown *) decl)->Release();
			declList.Clear();
			foreach (IntPtr decl in doubleDeclList.Values)
				((IUnknown *) decl)->Release();
			doubleDeclList.Clear();
		}

		unsafe void ReleaseDefaultTargets()
		{
			if (defaultColorTarget != null)
			{
				((IUnknown *) defaultColorTarget)->Release();
				defaultColorTarget = null;
			}
			if (defaultDepthTarget != null)
			{
				((IUnknown *) defaultDepthTarget)->Release();
				defaultDepthTarget = null;
			}
		}

		public unsafe string[] GetAdapterNames()
		{
			// d3d9 must already exist, which needs a successful Set. Index i matches the adapter
			// number that Set takes.
			string[] names = new string[d3d9->GetAdapterCount()];
			for (int i = 0; i < names.Length; i++)
			{
				_D3DADAPTER_IDENTIFIER9 identifier;
				d3d9->GetAdapterIdentifier((uint)i, 0, &identifier);
				names[i] = new string(identifier.Description);
			}
			return names;
		}

		/// <summary>
		/// Sample counts the adapter can render with, starting with 0 for none.
		/// </summary>
		public unsafe int[] GetMultisampleAmounts(int adapter)
		{
			// The test uses d3dpp's current Windowed flag, so results follow the last Set. An
			// adapter passing for 2, 4 and 8 returns [0, 2, 4, 8].
			List<int> amounts = new List<int> { 0 };
			for (int samples = 2; samples <= 16; samples++)
			{
				if (d3d9->CheckDeviceMultiSampleType((uint)adapter, _D3DDEVTYPE.D3DDEVTYPE_HAL, _D3DFORMAT.D3DFMT_X8R8G8B8,
						d3dpp->Windowed, samples, null) == Module1.D3D_OK)
					amounts.Add(samples);
			}
			return amounts.ToArray();
		}

		public unsafe MonitorResolution[] GetResolutions(int adapter)
		{
			return Resolutions(d3d9, (uint)adapter);
		}

		/// <summary>
		/// The default adapter's resolutions, readable before any device exists.
		/// </summary>
		public static unsafe MonitorResolution[] GetDefaultAdapterResolutions()
		{
			// The temporary Direct3D object is released in finally on every path.
			IDirect3D9 * d3d = Module1.Direct3DCreate9(Module1.D3D_SDK_VERSION);
			if (d3d == null)
				return new MonitorResolution[0];
			try
			{
				return Resolutions(d3d, 0);
			}
			finally
			{
				((IUnknown *) d3d)->Release();
			}
		}

		/// <summary>
		/// Each size once, ordered by width, then height.
		/// </summary>
		static unsafe MonitorResolution[] Resolutions(IDirect3D9 * d3d, uint adapter)
		{
			List<MonitorResolution> resolutions = new List<MonitorResolution>();
			// Only X8R8G8B8 modes are listed, and a mode that fails to enumerate is skipped.
			uint count = d3d->GetAdapterModeCount(adapter, _D3DFORMAT.D3DFMT_X8R8G8B8);
			for (uint i = 0; i < count; i++)
			{
				_D3DDISPLAYMODE mode;
				if (d3d->EnumAdapterModes(adapter, _D3DFORMAT.D3DFMT_X8R8G8B8, i, &mode) < 0)
					continue;
				MonitorResolution resolution = new MonitorResolution { Width = (int)mode.Width, Height = (int)mode.Height };
				if (!resolutions.Contains(resolution))
					resolutions.Add(resolution);
			}
			// For example, 1280x720, 1024x768 and 1280x1024 sort to 1024x768, 1280x720 and
			// 1280x1024.
			resolutions.Sort((a, b) => a.Width != b.Width ? a.Width.CompareTo(b.Width) : a.Height.CompareTo(b.Height));
			return resolutions.ToArray();
		}

		/// <summary>
		/// 16-bit float render targets that can be blended into.
		/// </summary>
		static unsafe bool HdrSupported(IDirect3D9 * d3d, uint adapter)
		{
			// Support means an A16B16G16R16F texture can be a render target and accept
			// post-pixel-shader blending on an X8R8G8B8 display.
			return d3d->CheckDeviceFormat(adapter, _D3DDEVTYPE.D3DDEVTYPE_HAL, _D3DFORMAT.D3DFMT_X8R8G8B8,
				Module1.D3DUSAGE_RENDERTARGET | Module1.D3DUSAGE_QUERY_POSTPIXELSHADER_BLENDING,
				_D3DRESOURCETYPE.D3DRTYPE_TEXTURE, _D3DFORMAT.D3DFMT_A16B16G16R16F) == Module1.D3D_OK;
		}

		public static unsafe bool AreAnyIntelGpu
		{
			get
			{
				IDirect3D9 * d3d = Module1.Direct3DCreate9(Module1.D3D_SDK_VERSION);
				if (d3d == null)
					return false;
				try
				{
					// The first Intel adapter returns true at once, and finally releases the
					// temporary object on every path.
					for (uint i = 0; i < d3d->GetAdapterCount(); i++)
					{
						_D3DADAPTER_IDENTIFIER9 identifier;
						if (d3d->GetAdapterIdentifier(i, 0, &identifier) == Module1.D3D_OK && identifier.VendorId == IntelVendorId)
							return true;
					}
					return false;
				}
				finally
				{
					((IUnknown *) d3d)->Release();
				}
			}
		}

		public static unsafe bool DoAllSupportHdr
		{
			get
			{
				IDirect3D9 * d3d = Module1.Direct3DCreate9(Module1.D3D_SDK_VERSION);
				if (d3d == null)
					return false;
				try
				{
					// With no adapters the loop never runs, so the result is true.
					for (uint i = 0; i < d3d->GetAdapterCount(); i++)
						if (!HdrSupported(d3d, i))
							return false;
					return true;
				}
				finally
				{
					((IUnknown *) d3d)->Release();
				}
			}
		}

		/// <summary>
		/// Objects disposed after the device release at once (see AddReleaser).
		/// </summary>
		protected override unsafe void InternalDispose()
		{
			// Each step checks for null, so disposing before Set has created anything skips what
			// does not exist.
			if (releasers != null)
				RunReleasers();
			// Surfaces and declarations are released before the device they came from, and the
			// device before d3d9.
			ReleaseDefaultTargets();
			if (declList != null)
				ReleaseDeclarations();
			if (device != null)
			{
				((IUnknown *) device)->Release();
				device = null;
			}
			if (d3d9 != null)
			{
				((IUnknown *) d3d9)->Release();
				d3d9 = null;
			}
			if (d3dpp != null)
			{
				Marshal.FreeHGlobal((IntPtr)d3dpp);
				d3dpp = null;
			}
		}
	}
}
