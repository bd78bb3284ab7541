// Stands in for the C runtime and Win32 helpers the native RenmeFen called (operator new and
// delete, GetTickCount), and holds the handle scheme the Direct3D 9 and XAudio2 stand-ins use:
// an interface pointer points at unmanaged memory holding a GCHandle to the managed object.
using System;
using System.Runtime.InteropServices;

public static unsafe partial class Module1
{
	/// <summary>
	/// Unmanaged memory that delete frees.
	/// </summary>
	public static void* @new(int size)
	{
		return (void*)Marshal.AllocHGlobal(size);
	}

	public static void delete(void* p)
	{
		if (p != null)
			Marshal.FreeHGlobal((IntPtr)p);
	}

	/// <summary>
	/// Milliseconds, wrapping like the Win32 call.
	/// </summary>
	public static uint GetTickCount()
	{
		return (uint)Environment.TickCount;
	}
}

/// <summary>
/// The managed object behind an interface pointer of the stand-ins. The pointer's memory holds
/// one GCHandle; the object lives until its reference count drops to zero.
/// </summary>
public abstract class NativeObject
{
	IntPtr self;
	int refCount = 1;

	internal static unsafe T* Create<T>(NativeObject obj) where T : unmanaged
	{
		IntPtr* p = (IntPtr*)Marshal.AllocHGlobal(IntPtr.Size);
		*p = GCHandle.ToIntPtr(GCHandle.Alloc(obj));
		obj.self = (IntPtr)p;
		return (T*)p;
	}

	internal static NativeObject From(IntPtr handle)
	{
		return (NativeObject)GCHandle.FromIntPtr(handle).Target;
	}

	internal int RefCount
	{
		get { return refCount; }
	}

	internal uint AddRef()
	{
		lock (this)
			return (uint)++refCount;
	}

	internal uint Release()
	{
		int count;
		lock (this)
			count = --refCount;
		if (count == 0)
			Destroy();
		return (uint)count;
	}

	/// <summary>
	/// Frees the pointer's memory and handle whatever the count; XAudio2 voices end this way.
	/// </summary>
	internal unsafe void Destroy()
	{
		if (self == IntPtr.Zero)
			return;
		GCHandle.FromIntPtr(*(IntPtr*)self).Free();
		Marshal.FreeHGlobal(self);
		self = IntPtr.Zero;
		OnDestroy();
	}

	protected virtual void OnDestroy()
	{
	}
}

/// <summary>
/// Base of every COM interface of the stand-ins; any interface pointer may be cast to it.
/// </summary>
public struct IUnknown
{
	IntPtr handle;

	public uint Release()
	{
		return NativeObject.From(handle).Release();
	}
}
