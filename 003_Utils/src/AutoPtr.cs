using System;

namespace Utils
{
  public class AutoPtr : IDisposable
  {
    public nint ptr;
    public void Dispose()
    {
      if (ptr != 0)
      {
        FixMemHelper.MemFree(ptr);
        ptr = 0;
      }
    }
    public AutoPtr(nint ptr)
    {
      this.ptr = ptr;
    }

    /// <summary>
    /// The caller takes ownership of the pointer; a later Dispose frees nothing.
    /// </summary>
    public nint Release()
    {
      var p = ptr;
      ptr = IntPtr.Zero;
      return p;
    }
  }
}
