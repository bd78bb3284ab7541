// Not a stand-in: binds the real Ogg Vorbis decoder, Debian's libvorbisfile.so.3 (package
// libvorbisfile3), for RenmeFen's OggSound and Song. Only the file opening of ov_fopen stands in
// for the C runtime's fopen: the file is read through the runtime (so its path handling applies)
// and handed to the library from memory. Sizes are those of x86_64 Linux (C long is 64-bit).
using System;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// The library's decoder state, opaque here; 944 bytes on x86_64.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct OggVorbis_File
{
	fixed byte opaque[944];
}

/// <summary>
/// An int "open" flag, then the decoder state at offset 8.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct OggReader
{
	[FieldOffset(0)]
	public int IsOpen;
	[FieldOffset(8)]
	public OggVorbis_File File;
}

/// <summary>
/// The leading fields of the library's vorbis_info.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct vorbis_info
{
	public int version;
	public int channels;
}

public static unsafe partial class Module1
{
	const string VorbisFile = "libvorbisfile.so.3";
	public const int OV_HOLE = -3;

	[StructLayout(LayoutKind.Sequential)]
	struct ov_callbacks
	{
		public IntPtr read_func;
		public IntPtr seek_func;
		public IntPtr close_func;
		public IntPtr tell_func;
	}

	/// <summary>
	/// The file's bytes in unmanaged memory, read through the callbacks below.
	/// </summary>
	struct MemoryFile
	{
		public byte* Data;
		public long Length;
		public long Position;
	}

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	delegate UIntPtr ReadFunc(void* ptr, UIntPtr size, UIntPtr nmemb, MemoryFile* source);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	delegate int SeekFunc(MemoryFile* source, long offset, int whence);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	delegate int CloseFunc(MemoryFile* source);
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	delegate long TellFunc(MemoryFile* source);

	// Held in statics so the library's function pointers stay valid.
	static readonly ReadFunc readFunc = MemoryRead;
	static readonly SeekFunc seekFunc = MemorySeek;
	static readonly CloseFunc closeFunc = MemoryClose;
	static readonly TellFunc tellFunc = MemoryTell;

	[DllImport(VorbisFile, CallingConvention = CallingConvention.Cdecl)]
	static extern int ov_open_callbacks(void* datasource, OggVorbis_File* vf, byte* initial, long ibytes, ov_callbacks callbacks);

	[DllImport(VorbisFile, CallingConvention = CallingConvention.Cdecl)]
	public static extern int ov_clear(OggVorbis_File* vf);

	[DllImport(VorbisFile, CallingConvention = CallingConvention.Cdecl)]
	public static extern long ov_read(OggVorbis_File* vf, byte* buffer, int length, int bigendianp, int word, int sgned, int* bitstream);

	[DllImport(VorbisFile, CallingConvention = CallingConvention.Cdecl)]
	public static extern long ov_pcm_total(OggVorbis_File* vf, int i);

	[DllImport(VorbisFile, CallingConvention = CallingConvention.Cdecl)]
	public static extern int ov_pcm_seek(OggVorbis_File* vf, long pos);

	[DllImport(VorbisFile, CallingConvention = CallingConvention.Cdecl)]
	public static extern long ov_pcm_tell(OggVorbis_File* vf);

	[DllImport(VorbisFile, CallingConvention = CallingConvention.Cdecl)]
	public static extern vorbis_info* ov_info(OggVorbis_File* vf, int link);

	/// <summary>
	/// As the library's ov_fopen: 0 on success, negative on failure. ov_clear frees the file's
	/// memory.
	/// </summary>
	public static int ov_fopen(string path, OggVorbis_File* vf)
	{
		byte[] bytes;
		try
		{
			bytes = File.ReadAllBytes(path);
		}
		catch (IOException)
		{
			return -1;
		}
		MemoryFile* source = (MemoryFile*)@new(sizeof(MemoryFile));
		source->Data = (byte*)@new(Math.Max(bytes.Length, 1));
		source->Length = bytes.Length;
		source->Position = 0;
		Marshal.Copy(bytes, 0, (IntPtr)source->Data, bytes.Length);
		ov_callbacks callbacks = new ov_callbacks {
			read_func = Marshal.GetFunctionPointerForDelegate(readFunc),
			seek_func = Marshal.GetFunctionPointerForDelegate(seekFunc),
			close_func = Marshal.GetFunctionPointerForDelegate(closeFunc),
			tell_func = Marshal.GetFunctionPointerForDelegate(tellFunc),
		};
		int result = ov_open_callbacks(source, vf, null, 0, callbacks);
		// On failure the library leaves the data source open.
		if (result != 0)
			MemoryClose(source);
		return result;
	}

	static UIntPtr MemoryRead(void* ptr, UIntPtr size, UIntPtr nmemb, MemoryFile* source)
	{
		long itemSize = (long)size;
		if (itemSize == 0)
			return UIntPtr.Zero;
		long items = Math.Min((long)nmemb, (source->Length - source->Position) / itemSize);
		long bytes = items * itemSize;
		Buffer.MemoryCopy(source->Data + source->Position, ptr, bytes, bytes);
		source->Position += bytes;
		return (UIntPtr)items;
	}

	static int MemorySeek(MemoryFile* source, long offset, int whence)
	{
		long position = whence == 0 ? offset : whence == 1 ? source->Position + offset : source->Length + offset;
		if (position < 0 || position > source->Length)
			return -1;
		source->Position = position;
		return 0;
	}

	static int MemoryClose(MemoryFile* source)
	{
		delete(source->Data);
		delete(source);
		return 0;
	}

	static long MemoryTell(MemoryFile* source)
	{
		return source->Position;
	}
}
