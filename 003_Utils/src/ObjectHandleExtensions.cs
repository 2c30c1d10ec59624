/*
 * Wraps objects in normal GCHandles so they stay alive and can be passed to native code as an
 * integer. Each call allocates a new handle that the caller must free.
 */
using System;
using System.Runtime.InteropServices;

namespace Utils
{
  public static class ObjectHandleExtensions
  {
    public static nint ObjectToIntPtr(this object target)
    {
      return GCHandle.Alloc(target).ToIntPtr();
    }

    public static GCHandle ObjectToGcHandle(this object target)
    {
      return GCHandle.Alloc(target);
    }

    public static nint ToIntPtr(this GCHandle target)
    {
      return GCHandle.ToIntPtr(target);
    }
  }
}
