using System;

namespace RenmeFen.Graphics
{
	/// <summary>
	/// Values are the D3DFMT codes, so a format casts straight to the native one.
	/// </summary>
	public enum TextureFormat
	{
		A8R8G8B8 = 21,
		/// <summary>
		/// Same as A8R8G8B8.
		/// </summary>
		Color = A8R8G8B8,
		A16B16G16R16 = 36,
		Rgba16F = 113,
	}

	/// <summary>
	/// Values are the D3DDECLTYPE codes.
	/// </summary>
	public enum DeclType
	{
		Single = 0,
		Float2 = 1,
		Float3 = 2,
		Float4 = 3,
		/// <summary>
		/// A D3DCOLOR, stored as bytes in B, G, R, A order.
		/// </summary>
		Color = 4,
		ColorBGRA = Color,
		Ubyte4 = 5,
		Byte4 = Ubyte4,
		Short2 = 6,
		NormalizedShort4 = 10,
	}

	/// <summary>
	/// Values are the D3DDECLMETHOD codes.
	/// </summary>
	public enum DeclMethod
	{
		Default = 0,
	}

	/// <summary>
	/// Values are the D3DDECLUSAGE codes.
	/// </summary>
	public enum DeclUsage
	{
		Position = 0,
		Normal = 3,
		TextureCoordinate = 5,
		TexCoord = TextureCoordinate,
		Tangent = 6,
		Bitangent = 7,
		Color = 10,
	}

	/// <summary>
	/// Values are the D3DPRIMITIVETYPE codes.
	/// </summary>
	public enum PrimitiveType
	{
		TriangleList = 4,
		TriangleStrip = 5,
	}

	/// <summary>
	/// Values are the D3DCLEAR flags.
	/// </summary>
	[Flags]
	public enum ClearFlags
	{
		Color = 1,
		ZBuffer = 2,
	}

	/// <summary>
	/// None, the default every effect pass returns to, draws without blending.
	/// </summary>
	public enum AlphaMode
	{
		None = 0,
		Opaque = None,
	}

	/// <summary>
	/// Values are the D3DCULL codes.
	/// </summary>
	public enum CullMode
	{
		None = 1,
		CW = 2,
		CCW = 3,
	}

	/// <summary>
	/// Values are the D3DTEXTUREFILTERTYPE codes.
	/// </summary>
	public enum FilterMode
	{
		Point = 1,
		Linear = 2,
	}

	/// <summary>
	/// Values are the D3DTEXTUREADDRESS codes.
	/// </summary>
	public enum AddressMode
	{
		Wrap = 1,
		Clamp = 3,
	}

	/// <summary>
	/// Values are the D3DLOCK flags; both apply to dynamic buffers only.
	/// </summary>
	public enum SetDataOptions
	{
		None = 0,
		NoOverwrite = 0x1000,
		Discard = 0x2000,
	}
}
