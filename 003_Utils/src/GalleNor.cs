using System;
using System.Runtime.InteropServices;

namespace Utils
{
    public class FixMemHelper :IDisposable
    {
        private IntPtr ptr = IntPtr.Zero;
        /// <summary>
        /// Decides whether Clear releases the pointer; false leaves that duty with whoever supplied
        /// it.
        /// </summary>
        private bool owned = false;
        public bool Owned{ get{ return this.owned; } }
        /// <summary>
        /// Changes ownership without touching the pointer, so a buffer can be handed off before
        /// Dispose runs.
        /// </summary>
        public void SetOwnership(bool v) { this.owned = v; }

        /// <summary>
        /// Dispose does not suppress finalization, so Clear may run twice; the second call finds a
        /// zero pointer and frees nothing.
        /// </summary>
        ~FixMemHelper()
        {
            this.Clear();
        }
        public void Dispose()
        {
            this.Clear();
        }

        /// <summary>
        /// Any block this helper currently owns is released before the new pointer is adopted.
        /// </summary>
        public void Set(IntPtr ptr, bool owned)
        {
            this.Clear();
            this.ptr = ptr;
            this.owned = owned;
        }
        public bool Alloc(long size)
        {
            this.Clear();
            this.ptr = MemAlloc(size);
            // Ownership follows success: a failed allocation leaves a zero, unowned pointer, so
            // Clear has nothing to free.
            this.owned = ((UInt64)this.ptr) > 0;
            return ((UInt64)this.ptr) > 0;
        }
        public bool IsEmpty{ get { return this.ptr == (IntPtr)0; } }
        public IntPtr Ptr{ get { return this.ptr; } }
        /// <summary>
        /// Frees only a nonzero, owned pointer, and resets owned to false in every case.
        /// </summary>
        public void Clear()
        {
            if (this.ptr != (IntPtr)0) {
                if (this.owned) {
                    MemFree(this.ptr);
                }
                this.ptr = (IntPtr)0;
            }
            this.owned = false;
        }

        /// <summary>
        /// In a 64-bit process the size passes straight through; in a 32-bit one, a size for which
        /// Gen.Is64Bit is true returns zero before the cast to IntPtr.
        /// </summary>
        public static IntPtr MemAlloc(Int64 size)
        {
            if (IntPtr.Size == 8) {
                return MemAlloc((IntPtr)size);
            }
            if (Gen.Is64Bit((UInt64)size)) {
                return (IntPtr)0;
            }
            return MemAlloc((IntPtr)size);
        }
        public static IntPtr MemAlloc(IntPtr size)
        {
            return MemAlloc((UIntPtr)(UInt64)(Int64)size);
        }
        public static IntPtr MemAlloc(UIntPtr size)
        {
            // Reserves and commits whole pages with read/write access in one call; a zero return
            // is the only failure signal callers check.
            return NativeMethods.VirtualAlloc(IntPtr.Zero, size, NativeMethods.MEM_RESERVE | NativeMethods.MEM_COMMIT, NativeMethods.PAGE_READWRITE);
        }

        public static IntPtr MemCAlloc(Int64 size)
        {
            if (IntPtr.Size == 8) {
                return MemCAlloc((IntPtr)size);
            }
            if (Gen.Is64Bit((UInt64)size)) {
                return (IntPtr)0;
            }
            return MemCAlloc((IntPtr)size);
        }
        public static IntPtr MemCAlloc(IntPtr size)
        {
            return MemCAlloc((UIntPtr)(UInt64)(Int64)size);
        }
        public static IntPtr MemCAlloc(UIntPtr size)
        {
            // Zeroing runs only after a successful allocation, so failure still returns zero.
            IntPtr ptr = MemAlloc(size);
            if (ptr != (IntPtr)0) {
                NativeMethods.RtlZeroMemory(ptr, size);
            }
            return ptr;
        }
        public static void MemFree(IntPtr ptr)
        {
            MemFree((UIntPtr)(UInt64)(Int64)ptr);
        }
        public static void MemFree(UIntPtr ptr)
        {
            if (ptr != UIntPtr.Zero) {
                // MEM_RELEASE needs a size of zero and the exact base address VirtualAlloc
                // returned, and frees the whole region.
                NativeMethods.VirtualFree(ptr, UIntPtr.Zero, NativeMethods.MEM_RELEASE);
                ptr = UIntPtr.Zero;
            }
        }
    }

    public class FakeWindow :IDisposable
    {
        /// <summary>
        /// Reset to empty at each creation attempt, set to a message on failure, and appended with
        /// exception text by Create.
        /// </summary>
        public string errorDetails = null;

        private const string className = "TaskLauncher_FakeWnd";
        private IntPtr hInstance = IntPtr.Zero;
        private IntPtr hWnd = IntPtr.Zero;
        /// <summary>
        /// Keeps the instance delegate reachable, because the window holds only a function pointer
        /// and the GC could otherwise collect it while messages still arrive.
        /// </summary>
        private NativeMethods.WndProc thisWndProc;
        /// <summary>
        /// Static because the class registration, and its procedure pointer, is shared by every
        /// instance.
        /// </summary>
        private static NativeMethods.WndProc staticWndProc = null;

        public FakeWindow() { }
        ~FakeWindow()
        {
            Clear();
        }
        public void Dispose()
        {
            Clear();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Acts only when a window exists. UnregisterClass fails while other instances still have
        /// windows of this class, so the class stays registered for them.
        /// </summary>
        public void Clear()
        {
            if (hWnd != IntPtr.Zero) {
                NativeMethods.DestroyWindow(hWnd);
                hWnd = IntPtr.Zero;
                thisWndProc = null;
                this.Hook = null;
                this.errorDetails = null;

                lock (locker) {
                    NativeMethods.UnregisterClass(className, hInstance);
                }
            }
        }

        public IntPtr HWND { get { return this.hWnd; } }

        public IntPtr Create() {
            try {
                return _Create();
            } catch (Exception ex) {
                errorDetails += ex.ToString();
            }
            return IntPtr.Zero;
        }
        private IntPtr _Create()
        {
            errorDetails = "";
            // Repeated calls return the existing handle instead of creating a second window.
            if (hWnd != IntPtr.Zero) {
                return this.HWND;
            }

            hInstance = Marshal.GetHINSTANCE(this.GetType().Module);
            // GetHINSTANCE returns -1 when the module has no instance handle.
            if (hInstance == new IntPtr(-1)) {
                errorDetails = "Marshal.GetHINSTANCE() failed";
                return IntPtr.Zero;
            }

            if (staticWndProc == null) {
                staticWndProc = NativeMethods.DefWindowProc;
            }
            // Holding the lock keeps another instance's Clear from unregistering the class between
            // RegisterClassEx and CreateWindowEx.
            lock (locker) {
                NativeMethods.WNDCLASSEX wndClass = new NativeMethods.WNDCLASSEX() {
                    cbSize = Marshal.SizeOf(typeof(NativeMethods.WNDCLASSEX)),
                    style = 0,
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(staticWndProc),
                    cbClsExtra = 0,
                    cbWndExtra = 0,
                    hInstance = hInstance,
                    hIcon = IntPtr.Zero,
                    hCursor = IntPtr.Zero,
                    hbrBackground = new IntPtr(6), // COLOR_WINDOW + 1
                    lpszMenuName = null,
                    lpszClassName = className,
                    hIconSm = IntPtr.Zero,
                };
                if (NativeMethods.RegisterClassEx(ref wndClass) == 0) {
                    int res = OsError.GetLastError();
                    // An existing class means another instance registered it first, so creation
                    // proceeds.
                    if (res != 0x0582 /*ERROR_CLASS_ALREADY_EXISTS*/) {
                        errorDetails = string.Format("RegisterClassEx() failed. Errno: {0}", res);
                        return IntPtr.Zero;
                    }
                }

                hWnd = NativeMethods.CreateWindowEx(
                        0,
                        className,
                        "",
                        0x00CF0000u /*WS_OVERLAPPEDWINDOW*/,
                        -1, -1, -1, -1,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        hInstance,
                        IntPtr.Zero
                        );
            }

            if (hWnd == IntPtr.Zero) {
                errorDetails = string.Format("CreateWindowEx() failed. Errno: {0}", OsError.GetLastError());
            } else {
                // Messages sent during creation went to DefWindowProc; from here on they reach
                // ThisWndProc. The 32- or 64-bit entry point is chosen by pointer size.
                thisWndProc = new NativeMethods.WndProc(this.ThisWndProc);
                if (IntPtr.Size == 4) {
                    NativeMethods.SetWindowLongPtr32(hWnd, NativeMethods.GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(thisWndProc));
                } else {
                    NativeMethods.SetWindowLongPtr64(hWnd, NativeMethods.GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(thisWndProc));
                }
                NativeMethods.UpdateWindow(hWnd);
            }
            return this.HWND;
        }
        private IntPtr ThisWndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            bool handled = false;
            // A hook claims a message by setting handled. For example, if it returns 1 but leaves
            // handled false, the 1 is dropped and DefWindowProc's result is returned.
            IntPtr res = this.Hook == null ? IntPtr.Zero : this.Hook(hWnd, msg, wParam, lParam, ref handled);
            if (handled) {
                return res;
            }
            return NativeMethods.DefWindowProc(hWnd, msg, wParam, lParam);
        }

        private static readonly object locker = new object();
        public delegate IntPtr WndProcHook(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled);
        public WndProcHook Hook { get; set; }
    }

}
