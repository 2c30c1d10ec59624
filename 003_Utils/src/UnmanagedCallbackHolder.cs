/*
 * Keeps a callback delegate referenced and holds a context object in a normal GCHandle, whose
 * integer value can be given to native code alongside the callback. Set releases any earlier
 * handle first, and Dispose or the finalizer frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace Utils
{
  public class UnmanagedCallbackHolder<T>  : IDisposable where T: Delegate
  {
    public T? Callback
    {
      get;
      set;
    }

    public nint Pointer
    {
      get
      {
        if (!Handle.IsAllocated)
          return IntPtr.Zero;
        return Handle.ToIntPtr();
      }
    }

    public GCHandle Handle
    {
      get;
      private set;
    }

    public UnmanagedCallbackHolder()
    {
    }

    public UnmanagedCallbackHolder(T clbFun, object clbObjectParam)
    {
      Set(clbFun, clbObjectParam);
    }

    void Clear()
    {
      Callback = null;
      if (Handle.IsAllocated)
      {
        Handle.Free();
        // Handle is a struct property, so Free runs on a copy. Resetting it to default is what
        // makes IsAllocated false afterwards.
        Handle = default;
      }
    }

    public void Dispose()
    {
      Clear();
      GC.SuppressFinalize(this);
    }
    ~UnmanagedCallbackHolder()
    {
      Clear();
    }

    public void Set(T clbFun, object clbObjectParam)
    {
      Clear();
      Callback = clbFun;
      // A null context leaves no handle, so Pointer returns zero.
      if (clbObjectParam != null)
        Handle = clbObjectParam.ObjectToGcHandle();
    }
  }
}
