// Stands in for Direct3D 9 (d3d9.dll): the interfaces, structures and enumerations RenmeFen's
// graphics classes use. A plain device: it creates handles, keeps the buffer and texture data
// it is given, and draws nothing; Present shows nothing. One adapter whose modes are the common
// resolutions that fit the desktop, plus the desktop itself, at 60 Hz.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public enum _D3DFORMAT
{
	D3DFMT_UNKNOWN = 0,
	D3DFMT_X8R8G8B8 = 22,
	D3DFMT_A16B16G16R16 = 36,
	D3DFMT_D24S8 = 75,
	D3DFMT_INDEX16 = 101,
	D3DFMT_INDEX32 = 102,
	D3DFMT_A16B16G16R16F = 113,
}

public enum _D3DPOOL
{
	D3DPOOL_DEFAULT = 0,
	D3DPOOL_MANAGED = 1,
}

public enum _D3DDEVTYPE
{
	D3DDEVTYPE_HAL = 1,
}

public enum _D3DRESOURCETYPE
{
	D3DRTYPE_TEXTURE = 3,
}

public enum _D3DPRIMITIVETYPE
{
}

public enum _D3DRENDERSTATETYPE
{
	D3DRS_ZENABLE = 7,
	D3DRS_ZWRITEENABLE = 14,
	D3DRS_CULLMODE = 22,
	D3DRS_ALPHABLENDENABLE = 27,
	D3DRS_COLORWRITEENABLE = 168,
}

public enum _D3DSAMPLERSTATETYPE
{
	D3DSAMP_ADDRESSU = 1,
	D3DSAMP_ADDRESSV = 2,
	D3DSAMP_ADDRESSW = 3,
	D3DSAMP_MAGFILTER = 5,
	D3DSAMP_MINFILTER = 6,
	D3DSAMP_MIPFILTER = 7,
}

public enum _D3DTEXTUREFILTERTYPE
{
	D3DTEXF_NONE = 0,
}

[StructLayout(LayoutKind.Sequential)]
public struct _D3DPRESENT_PARAMETERS_
{
	public int BackBufferWidth;
	public int BackBufferHeight;
	public _D3DFORMAT BackBufferFormat;
	public int BackBufferCount;
	public int MultiSampleType;
	public int MultiSampleQuality;
	public int SwapEffect;
	public IntPtr hDeviceWindow;
	public int Windowed;
	public int EnableAutoDepthStencil;
	public _D3DFORMAT AutoDepthStencilFormat;
	public uint Flags;
	public int FullScreen_RefreshRateInHz;
	public uint PresentationInterval;
}

[StructLayout(LayoutKind.Sequential)]
public struct _D3DDISPLAYMODE
{
	public uint Width;
	public uint Height;
	public uint RefreshRate;
	public _D3DFORMAT Format;
}

/// <summary>
/// Only the identifier fields RenmeFen reads.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct _D3DADAPTER_IDENTIFIER9
{
	public fixed sbyte Description[512];
	public uint VendorId;
}

/// <summary>
/// Only the capabilities RenmeFen checks.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct _D3DCAPS9
{
	public uint VertexShaderVersion;
	public uint PixelShaderVersion;
}

[StructLayout(LayoutKind.Sequential)]
public struct _D3DVIEWPORT9
{
	public uint X;
	public uint Y;
	public uint Width;
	public uint Height;
	public float MinZ;
	public float MaxZ;
}

[StructLayout(LayoutKind.Sequential)]
public struct _D3DVERTEXELEMENT9
{
	public ushort Stream;
	public ushort Offset;
	public byte Type;
	public byte Method;
	public byte Usage;
	public byte UsageIndex;
}

/// <summary>
/// Locked memory of one texture level; SlicePitch matters for volume textures only.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct _D3DLOCKED_BOX
{
	public int RowPitch;
	public int SlicePitch;
	public void* pBits;
}

public static unsafe partial class Module1
{
	public const int D3D_OK = 0;
	public const int D3DERR_INVALIDCALL = unchecked((int)0x8876086C);
	public const int D3DERR_NOTAVAILABLE = unchecked((int)0x8876086A);
	public const int D3DERR_DEVICENOTRESET = unchecked((int)0x88760869);
	public const uint D3D_SDK_VERSION = 32;
	public const uint D3DUSAGE_RENDERTARGET = 0x1;
	public const uint D3DUSAGE_WRITEONLY = 0x8;
	public const uint D3DUSAGE_DYNAMIC = 0x200;
	public const uint D3DUSAGE_QUERY_POSTPIXELSHADER_BLENDING = 0x80000;
	public const uint D3DCREATE_HARDWARE_VERTEXPROCESSING = 0x40;
	public const uint D3DPRESENT_INTERVAL_ONE = 0x1;
	public const uint D3DPRESENT_INTERVAL_IMMEDIATE = 0x80000000;
	public const int D3DSWAPEFFECT_DISCARD = 1;
	public const uint D3DSTREAMSOURCE_INDEXEDDATA = 0x40000000;
	public const uint D3DSTREAMSOURCE_INSTANCEDATA = 0x80000000;

	/// <summary>
	/// The version argument is ignored here, unlike the real Direct3DCreate9, which returns null
	/// when it is not the D3D_SDK_VERSION it expects.
	/// </summary>
	public static IDirect3D9* Direct3DCreate9(uint sdkVersion)
	{
		return NativeObject.Create<IDirect3D9>(new D3D9Object());
	}
}

public unsafe struct IDirect3D9
{
	IntPtr handle;

	D3D9Object Self
	{
		get { return (D3D9Object)NativeObject.From(handle); }
	}

	public uint GetAdapterCount()
	{
		return 1;
	}

	public int GetAdapterIdentifier(uint adapter, uint flags, _D3DADAPTER_IDENTIFIER9* identifier)
	{
		*identifier = default(_D3DADAPTER_IDENTIFIER9);
		byte[] name = System.Text.Encoding.ASCII.GetBytes("Stand-in Direct3D 9 adapter");
		for (int i = 0; i < name.Length; i++)
			identifier->Description[i] = (sbyte)name[i];
		return Module1.D3D_OK;
	}

	public uint GetAdapterModeCount(uint adapter, _D3DFORMAT format)
	{
		// The format is ignored, so every format reports the same modes, unlike the real adapter,
		// which counts modes per format and gives 0 for a format it cannot display.
		return (uint)Self.Modes.Count;
	}

	/// <summary>
	/// A mode past the end throws ArgumentOutOfRangeException from the list, where the real call
	/// returns D3DERR_INVALIDCALL.
	/// </summary>
	public int EnumAdapterModes(uint adapter, _D3DFORMAT format, uint mode, _D3DDISPLAYMODE* displayMode)
	{
		*displayMode = Self.Modes[(int)mode];
		return Module1.D3D_OK;
	}

	public int GetAdapterDisplayMode(uint adapter, _D3DDISPLAYMODE* displayMode)
	{
		*displayMode = Self.Desktop;
		return Module1.D3D_OK;
	}

	public int GetDeviceCaps(uint adapter, _D3DDEVTYPE deviceType, _D3DCAPS9* caps)
	{
		// Shader model 3.0.
		caps->VertexShaderVersion = 0xFFFE0300;
		caps->PixelShaderVersion = 0xFFFF0300;
		return Module1.D3D_OK;
	}

	/// <summary>
	/// Every format and usage is available.
	/// </summary>
	public int CheckDeviceFormat(uint adapter, _D3DDEVTYPE deviceType, _D3DFORMAT adapterFormat, uint usage, _D3DRESOURCETYPE resourceType, _D3DFORMAT checkFormat)
	{
		// The real call returns D3DERR_NOTAVAILABLE for a format or usage the adapter lacks.
		return Module1.D3D_OK;
	}

	/// <summary>
	/// Multisampling up to 8 samples.
	/// </summary>
	public int CheckDeviceMultiSampleType(uint adapter, _D3DDEVTYPE deviceType, _D3DFORMAT surfaceFormat, int windowed, int multiSampleType, uint* qualityLevels)
	{
		// qualityLevels is never written, unlike the real call, which stores the number of quality
		// levels there when the pointer is not null.
		return multiSampleType > 8 ? Module1.D3DERR_NOTAVAILABLE : Module1.D3D_OK;
	}

	/// <summary>
	/// The presentation parameters are neither checked nor filled in, unlike the real CreateDevice,
	/// which rejects invalid ones and replaces a zero windowed back buffer width or height with the
	/// window's client size.
	/// </summary>
	public int CreateDevice(uint adapter, _D3DDEVTYPE deviceType, IntPtr focusWindow, uint behaviorFlags, _D3DPRESENT_PARAMETERS_* presentParameters, IDirect3DDevice9** device)
	{
		*device = NativeObject.Create<IDirect3DDevice9>(new D3DDevice());
		return Module1.D3D_OK;
	}
}

public sealed class D3D9Object : NativeObject
{
	static readonly Size[] CommonSizes = {
		new Size(640, 480), new Size(800, 600), new Size(1024, 768), new Size(1280, 720), new Size(1280, 800),
		new Size(1280, 1024), new Size(1366, 768), new Size(1600, 900), new Size(1680, 1050), new Size(1920, 1080),
		new Size(1920, 1200), new Size(2560, 1440),
	};

	internal _D3DDISPLAYMODE Desktop;
	internal List<_D3DDISPLAYMODE> Modes = new List<_D3DDISPLAYMODE>();

	internal D3D9Object()
	{
		Rectangle bounds = Screen.PrimaryScreen.Bounds;
		Desktop = Mode(bounds.Width, bounds.Height);
		Modes.Add(Desktop);
		foreach (Size size in CommonSizes)
			if (size.Width <= bounds.Width && size.Height <= bounds.Height)
				Modes.Add(Mode(size.Width, size.Height));
	}

	static _D3DDISPLAYMODE Mode(int width, int height)
	{
		return new _D3DDISPLAYMODE { Width = (uint)width, Height = (uint)height, RefreshRate = 60, Format = _D3DFORMAT.D3DFMT_X8R8G8B8 };
	}
}

public unsafe struct IDirect3DDevice9
{
	IntPtr handle;

	D3DDevice Self
	{
		get { return (D3DDevice)NativeObject.From(handle); }
	}

	/// <summary>
	/// The device here is never lost, so the D3DERR_DEVICELOST and D3DERR_DEVICENOTRESET answers of
	/// the real call never come back.
	/// </summary>
	public int TestCooperativeLevel()
	{
		return Module1.D3D_OK;
	}

	/// <summary>
	/// Fails while a default-pool resource or a reference to an implicit surface is still held,
	/// as the real device does.
	/// </summary>
	public int Reset(_D3DPRESENT_PARAMETERS_* presentParameters)
	{
		// The parameters are ignored and nothing is resized; only the rule on released resources
		// is copied.
		return Self.Reset();
	}

	/// <summary>
	/// Never returns D3DERR_DEVICELOST, as the real Present can.
	/// </summary>
	public int Present(void* sourceRect, void* destRect, IntPtr destWindow, void* dirtyRegion)
	{
		return Module1.D3D_OK;
	}

	public int BeginScene()
	{
		return Module1.D3D_OK;
	}

	public int EndScene()
	{
		return Module1.D3D_OK;
	}

	public int Clear(uint count, void* rects, uint flags, uint color, float z, uint stencil)
	{
		return Module1.D3D_OK;
	}

	public int SetViewport(_D3DVIEWPORT9* viewport)
	{
		return Module1.D3D_OK;
	}

	public int GetBackBuffer(uint swapChain, uint index, int type, IDirect3DSurface9** surface)
	{
		*surface = (IDirect3DSurface9*)Self.BackBuffer.Reference();
		return Module1.D3D_OK;
	}

	public int GetDepthStencilSurface(IDirect3DSurface9** surface)
	{
		*surface = (IDirect3DSurface9*)Self.DepthStencil.Reference();
		return Module1.D3D_OK;
	}

	public int SetRenderTarget(uint index, IDirect3DSurface9* surface)
	{
		return Module1.D3D_OK;
	}

	public int SetDepthStencilSurface(IDirect3DSurface9* surface)
	{
		return Module1.D3D_OK;
	}

	public int CreateTexture(uint width, uint height, uint levels, uint usage, _D3DFORMAT format, _D3DPOOL pool, IDirect3DBaseTexture9** texture, void* sharedHandle)
	{
		return CreateTexture(width, height, 1, 1, levels, usage, format, pool, texture);
	}

	public int CreateCubeTexture(uint edgeLength, uint levels, uint usage, _D3DFORMAT format, _D3DPOOL pool, IDirect3DBaseTexture9** texture, void* sharedHandle)
	{
		return CreateTexture(edgeLength, edgeLength, 1, 6, levels, usage, format, pool, texture);
	}

	public int CreateVolumeTexture(uint width, uint height, uint depth, uint levels, uint usage, _D3DFORMAT format, _D3DPOOL pool, IDirect3DBaseTexture9** texture, void* sharedHandle)
	{
		return CreateTexture(width, height, depth, 1, levels, usage, format, pool, texture);
	}

	/// <summary>
	/// A levels value of 0, which the real device turns into a full mip chain down to 1x1, gives a
	/// texture with no levels here.
	/// </summary>
	int CreateTexture(uint width, uint height, uint depth, int faces, uint levels, uint usage, _D3DFORMAT format, _D3DPOOL pool, IDirect3DBaseTexture9** texture)
	{
		*texture = NativeObject.Create<IDirect3DBaseTexture9>(new D3DTexture(Self, (int)width, (int)height, (int)depth, faces, (int)levels, format, pool));
		return Module1.D3D_OK;
	}

	public int CreateRenderTarget(uint width, uint height, _D3DFORMAT format, int multiSample, uint multisampleQuality, int lockable, IDirect3DSurface9** surface, void* sharedHandle)
	{
		*surface = (IDirect3DSurface9*)new D3DSurface(Self).Pointer;
		return Module1.D3D_OK;
	}

	public int CreateDepthStencilSurface(uint width, uint height, _D3DFORMAT format, int multiSample, uint multisampleQuality, int discard, IDirect3DSurface9** surface, void* sharedHandle)
	{
		*surface = (IDirect3DSurface9*)new D3DSurface(Self).Pointer;
		return Module1.D3D_OK;
	}

	/// <summary>
	/// Copies nothing: surfaces hold no pixels.
	/// </summary>
	public int StretchRect(IDirect3DSurface9* source, void* sourceRect, IDirect3DSurface9* dest, void* destRect, _D3DTEXTUREFILTERTYPE filter)
	{
		return Module1.D3D_OK;
	}

	public int CreateVertexBuffer(uint length, uint usage, uint fvf, _D3DPOOL pool, IDirect3DVertexBuffer9** buffer, void* sharedHandle)
	{
		*buffer = NativeObject.Create<IDirect3DVertexBuffer9>(new D3DBuffer(Self, (int)length, pool));
		return Module1.D3D_OK;
	}

	public int CreateIndexBuffer(uint length, uint usage, _D3DFORMAT format, _D3DPOOL pool, IDirect3DIndexBuffer9** buffer, void* sharedHandle)
	{
		*buffer = NativeObject.Create<IDirect3DIndexBuffer9>(new D3DBuffer(Self, (int)length, pool));
		return Module1.D3D_OK;
	}

	public int CreateVertexDeclaration(_D3DVERTEXELEMENT9* elements, IDirect3DVertexDeclaration9** declaration)
	{
		*declaration = NativeObject.Create<IDirect3DVertexDeclaration9>(new D3DHandle());
		return Module1.D3D_OK;
	}

	/// <summary>
	/// The bytecode is not run.
	/// </summary>
	public int CreateVertexShader(uint* function, IDirect3DVertexShader9** shader)
	{
		*shader = NativeObject.Create<IDirect3DVertexShader9>(new D3DHandle());
		return Module1.D3D_OK;
	}

	public int CreatePixelShader(uint* function, IDirect3DPixelShader9** shader)
	{
		*shader = NativeObject.Create<IDirect3DPixelShader9>(new D3DHandle());
		return Module1.D3D_OK;
	}

	public int SetStreamSource(uint stream, IDirect3DVertexBuffer9* buffer, uint offset, uint stride)
	{
		return Module1.D3D_OK;
	}

	public int SetStreamSourceFreq(uint stream, uint setting)
	{
		return Module1.D3D_OK;
	}

	public int SetIndices(IDirect3DIndexBuffer9* indices)
	{
		return Module1.D3D_OK;
	}

	public int SetVertexDeclaration(IDirect3DVertexDeclaration9* declaration)
	{
		return Module1.D3D_OK;
	}

	public int SetTexture(uint stage, IDirect3DBaseTexture9* texture)
	{
		return Module1.D3D_OK;
	}

	public int SetSamplerState(uint sampler, _D3DSAMPLERSTATETYPE type, uint value)
	{
		return Module1.D3D_OK;
	}

	public int SetRenderState(_D3DRENDERSTATETYPE state, uint value)
	{
		return Module1.D3D_OK;
	}

	public int SetVertexShader(IDirect3DVertexShader9* shader)
	{
		return Module1.D3D_OK;
	}

	public int SetPixelShader(IDirect3DPixelShader9* shader)
	{
		return Module1.D3D_OK;
	}

	public int SetVertexShaderConstantF(uint startRegister, float* data, uint vector4fCount)
	{
		return Module1.D3D_OK;
	}

	public int SetPixelShaderConstantF(uint startRegister, float* data, uint vector4fCount)
	{
		return Module1.D3D_OK;
	}

	public int DrawPrimitive(_D3DPRIMITIVETYPE type, uint startVertex, uint primitiveCount)
	{
		return Module1.D3D_OK;
	}

	public int DrawIndexedPrimitive(_D3DPRIMITIVETYPE type, int baseVertexIndex, uint minVertexIndex, uint numVertices, uint startIndex, uint primitiveCount)
	{
		return Module1.D3D_OK;
	}

	public int DrawIndexedPrimitiveUP(_D3DPRIMITIVETYPE type, uint minVertexIndex, uint numVertices, uint primitiveCount, void* indexData, _D3DFORMAT indexDataFormat, void* vertexData, uint vertexStride)
	{
		return Module1.D3D_OK;
	}
}

public sealed unsafe class D3DDevice : NativeObject
{
	internal D3DSurface BackBuffer = new D3DSurface(null);
	internal D3DSurface DepthStencil = new D3DSurface(null);
	/// <summary>
	/// Resources in the default pool, which a Reset requires to be released first.
	/// </summary>
	internal List<NativeObject> DefaultPool = new List<NativeObject>();

	internal int Reset()
	{
		if (DefaultPool.Count != 0 || BackBuffer.RefCount > 1 || DepthStencil.RefCount > 1)
			return Module1.D3DERR_INVALIDCALL;
		return Module1.D3D_OK;
	}

	protected override void OnDestroy()
	{
		BackBuffer.Release();
		DepthStencil.Release();
	}
}

/// <summary>
/// Holds no pixels. A surface made by the device itself (back buffer, automatic depth buffer)
/// or by a managed texture has no owner list.
/// </summary>
public sealed unsafe class D3DSurface : NativeObject
{
	D3DDevice device;

	internal D3DSurface(D3DDevice device)
	{
		if (device != null)
		{
			this.device = device;
			device.DefaultPool.Add(this);
		}
		Pointer = (IntPtr)NativeObject.Create<IDirect3DSurface9>(this);
	}

	/// <summary>
	/// The interface pointer, with a reference added for the caller.
	/// </summary>
	internal IntPtr Reference()
	{
		AddRef();
		return Pointer;
	}

	internal IntPtr Pointer;

	protected override void OnDestroy()
	{
		if (device != null)
			device.DefaultPool.Remove(this);
	}
}

public unsafe struct IDirect3DSurface9
{
	IntPtr handle;
}

/// <summary>
/// 2D, cube and volume textures. Each level's memory is made on its first lock: rows of pixels,
/// eight bytes each for the 16-bit-per-channel formats, otherwise four (room enough for the
/// blocks of a compressed format too).
/// </summary>
public sealed unsafe class D3DTexture : NativeObject
{
	D3DDevice device;
	int width, height, depth;
	_D3DFORMAT format;
	IntPtr[,] levelMemory;
	D3DSurface surface;

	internal D3DTexture(D3DDevice device, int width, int height, int depth, int faces, int levels, _D3DFORMAT format, _D3DPOOL pool)
	{
		this.width = width;
		this.height = height;
		this.depth = depth;
		this.format = format;
		levelMemory = new IntPtr[faces, levels];
		if (pool == _D3DPOOL.D3DPOOL_DEFAULT)
		{
			this.device = device;
			device.DefaultPool.Add(this);
		}
	}

	internal int Lock(uint face, uint level, _D3DLOCKED_BOX* box)
	{
		int bytesPerPixel = (format == _D3DFORMAT.D3DFMT_A16B16G16R16 || format == _D3DFORMAT.D3DFMT_A16B16G16R16F) ? 8 : 4;
		box->RowPitch = Math.Max(1, width >> (int)level) * bytesPerPixel;
		box->SlicePitch = box->RowPitch * Math.Max(1, height >> (int)level);
		int size = box->SlicePitch * Math.Max(1, depth >> (int)level);
		// A face or level out of range throws IndexOutOfRangeException from the array, where the
		// real lock returns D3DERR_INVALIDCALL.
		if (levelMemory[face, level] == IntPtr.Zero)
		{
			levelMemory[face, level] = Marshal.AllocHGlobal(size);
			Native.Zero((byte*)levelMemory[face, level], size);
		}
		box->pBits = (void*)levelMemory[face, level];
		return Module1.D3D_OK;
	}

	/// <summary>
	/// No level is passed in, so every GetSurfaceLevel call gets this one surface, whereas a real
	/// texture has a separate surface per level.
	/// </summary>
	internal IntPtr SurfaceLevel()
	{
		if (surface == null)
			surface = new D3DSurface(device);
		return surface.Reference();
	}

	protected override void OnDestroy()
	{
		foreach (IntPtr p in levelMemory)
			if (p != IntPtr.Zero)
				Marshal.FreeHGlobal(p);
		if (device != null)
			device.DefaultPool.Remove(this);
		if (surface != null)
			surface.Release();
	}
}

public unsafe struct IDirect3DBaseTexture9
{
	IntPtr handle;

	D3DTexture Self
	{
		get { return (D3DTexture)NativeObject.From(handle); }
	}

	/// <summary>
	/// One lock call for every texture kind; face is 0 except for cube textures.
	/// </summary>
	public int LockBox(uint face, uint level, _D3DLOCKED_BOX* lockedBox, uint flags)
	{
		return Self.Lock(face, level, lockedBox);
	}

	public int UnlockBox(uint face, uint level)
	{
		return Module1.D3D_OK;
	}

	/// <summary>
	/// Level 0 of a render target texture; the surface shares the texture's lifetime.
	/// </summary>
	public int GetSurfaceLevel(uint level, IDirect3DSurface9** surface)
	{
		*surface = (IDirect3DSurface9*)Self.SurfaceLevel();
		return Module1.D3D_OK;
	}
}

/// <summary>
/// A vertex or index buffer: unmanaged memory of its length.
/// </summary>
public sealed unsafe class D3DBuffer : NativeObject
{
	D3DDevice device;
	internal IntPtr Memory;

	internal D3DBuffer(D3DDevice device, int length, _D3DPOOL pool)
	{
		Memory = Marshal.AllocHGlobal(length);
		Native.Zero((byte*)Memory, length);
		if (pool == _D3DPOOL.D3DPOOL_DEFAULT)
		{
			this.device = device;
			device.DefaultPool.Add(this);
		}
	}

	internal int Lock(uint offset, void** data)
	{
		*data = (byte*)Memory + offset;
		return Module1.D3D_OK;
	}

	protected override void OnDestroy()
	{
		Marshal.FreeHGlobal(Memory);
		if (device != null)
			device.DefaultPool.Remove(this);
	}
}

public unsafe struct IDirect3DVertexBuffer9
{
	IntPtr handle;

	internal D3DBuffer Self
	{
		get { return (D3DBuffer)NativeObject.From(handle); }
	}

	/// <summary>
	/// Size and flags are ignored: the pointer is the offset into one block of memory, unchecked,
	/// and D3DLOCK_DISCARD keeps the old contents, where the real buffer may return memory with
	/// undefined contents.
	/// </summary>
	public int Lock(uint offsetToLock, uint sizeToLock, void** data, uint flags)
	{
		return Self.Lock(offsetToLock, data);
	}

	public int Unlock()
	{
		return Module1.D3D_OK;
	}
}

public unsafe struct IDirect3DIndexBuffer9
{
	IntPtr handle;

	internal D3DBuffer Self
	{
		get { return (D3DBuffer)NativeObject.From(handle); }
	}

	public int Lock(uint offsetToLock, uint sizeToLock, void** data, uint flags)
	{
		return Self.Lock(offsetToLock, data);
	}

	public int Unlock()
	{
		return Module1.D3D_OK;
	}
}

/// <summary>
/// A vertex declaration or a shader: nothing lies behind it.
/// </summary>
public sealed class D3DHandle : NativeObject
{
}

public struct IDirect3DVertexDeclaration9
{
	IntPtr handle;
}

public struct IDirect3DVertexShader9
{
	IntPtr handle;
}

public struct IDirect3DPixelShader9
{
	IntPtr handle;
}

static unsafe class Native
{
	internal static void Zero(byte* p, int length)
	{
		for (int i = 0; i < length; i++)
			p[i] = 0;
	}
}
