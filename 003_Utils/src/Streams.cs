using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace Utils
{
    /// <summary>
    /// Most helpers report failure through their return value instead of throwing.
    /// </summary>
    public static class StreamExtensions
    {
        // Used instead of BinaryWriter as that swallows exceptions
        public static bool WriteAscii(this Stream stream, string data)
        {
            // Each char is written as its low byte, so only code points below 256 are kept. A null
            // stream or an empty string returns false.
            if (stream is null || data.IsNullOrEmpty())
                return false;
            try
            {
                for (int i = 0; i < data.Length; i++)
                    stream.WriteByte((byte)data[i]);
                return true;
            }
            catch { }
            return false;
        }

        /// <returns>True if the Stream is at the end, null on error or the underlying Stream dosen't support it</returns>
        public static bool? IsEndOfStream(this Stream stream)
        {
            try
            {
                // Non-seekable streams throw here, giving null.
                return stream.Position >= stream.Length;
            }
            catch { }
            return null;
        }
        public static bool IsErrorOrEndOfStream(this Stream stream)
        {
            // An unknown state counts as the end, so loops over non-seekable streams stop.
            return stream.IsEndOfStream() ?? true;
        }

        /// <returns>The position on success, -1 on failure</returns>
        public static long TryGetPos(this Stream stream)
        {
            try
            {
                return stream.Position;
            }
            catch { }
            return -1;
        }

        public static bool TrySetPos(this Stream stream, long pos)
        {
            try
            {
                // Negative positions are rejected without touching the stream.
                if (pos >= 0)
                {
                    stream.Position = pos;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <returns>The length on success, -1 on failure</returns>
        public static long TryGetLength(this Stream stream)
        {
            try
            {
                return stream.Length;
            }
            catch { }
            return -1;
        }

        public static bool TrySetLength(this Stream stream, long length)
        {
            try
            {
                stream.SetLength(length);
                return true;
            }
            catch { }
            return false;
        }

        public static string? ReadUtf8String(this Stream stream, int len)
        {
            try
            {
                var bytes = new byte[len];
                // A short read yields null, even if more bytes would follow. A negative len throws
                // inside the try, which also gives null.
                if (len == stream.Read(bytes, 0, len))
                    return Encoding.UTF8.GetString(bytes, 0, len);
            }
            catch { }
            return null;
        }

        public static bool ReadUInt32(this Stream stream, ref UInt32 val)
        {
            try
            {
                var bytes = new byte[4];
                // Decodes in machine byte order, which is little-endian on x86 and x64.
                if (4 == stream.Read(bytes, 0, 4))
                {
                    val = BitConverter.ToUInt32(bytes, 0);
                    return true;
                }
            }
            catch { }
            return false;
        }


        /// <summary>
        /// Returns the stream's next bytes reinterpreted as a <typeparamref name="T"/> type.
        /// Moves forward in stream by <typeparamref name="T"/> type's size
        /// </summary>
        public static T ReadStruct<T>(this Stream stream) where T : struct
        {
            var size = MarshalExtensions.SizeOf<T>();
            byte[] data = new byte[size];
            int read = 0;
            int n;
            // Loops because Read may return fewer bytes than asked. If the stream ends early, the
            // consumed bytes are lost and default is returned.
            while (read < size && (n = stream.Read(data, read, size - read)) > 0)
                read += n;
            if (read < size)
                return default;

            T result = default;

            // Pinned so the buffer cannot move while its address is marshalled.
            var datagh = GCHandle.Alloc(data, GCHandleType.Pinned);

            try
            {
                result = MarshalExtensions.PtrToStructure<T>(datagh.AddrOfPinnedObject()); // NOTE: This also copies data into the struct
            }
            catch
            {
                return default;
            }
            finally
            {
                datagh.Free();
            }
            return result;
        }

        /// <param name="data">A struct guaranteed to not contain any references to memory owned by neither .Net nor unmanged code</param>
        /// <returns>True on success, false on error</returns>
        public static bool WriteStruct<T>(this Stream stream, T data) where T : struct
        {
            var size = MarshalExtensions.SizeOf<T>();
            byte[] bytes = new byte[size];

            var pointerToData = GCHandle.Alloc(data, GCHandleType.Pinned);

            try
            {
                Marshal.Copy(pointerToData.AddrOfPinnedObject(), bytes, 0, bytes.Length);

                stream.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                return false;
            }
            finally
            {
                pointerToData.Free();
            }
            return true;
        }

        /// <param name="data">A struct containing no references except those owned by managed or unmanged code</param>
        /// <returns>True on success, false on error</returns>
        public static bool WriteInteropStruct<T>(this Stream stream, T data) where T : struct
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                var size = MarshalExtensions.SizeOf<T>();
                ptr = Marshal.AllocHGlobal(size);
                // StructureToPtr applies marshalling rules, so the bytes follow the native layout.
                // fDeleteOld is false because the memory is freshly allocated.
                Marshal.StructureToPtr(data, ptr, false);
                byte[] buf = new byte[size];
                Marshal.Copy(ptr, buf, 0, size);
                stream.Write(buf, 0, buf.Length);
            }
            catch
            {
                return false;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
            return true;
        }
    }
}
