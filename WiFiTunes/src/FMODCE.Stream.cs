/*
 * Wraps a native fmodce stream handle so managed code can open a stream from a file name or a raw
 * pointer, read its time and close it. Every Open overload first calls Dispose, so reopening
 * closes any earlier stream before storing the new handle. Dispose and the finalizer share one
 * close-and-zero step.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WiFiTunes
{
    public class FSOUND_Stream : IDisposable
    {
        private IntPtr _ptr;

        public IntPtr Ptr
        {
            get { return _ptr; }
        }

        public FSOUND_Stream()
        {
            _ptr = IntPtr.Zero;
        }

        ~FSOUND_Stream()
        {
            Dispose();
        }

        public void Open(String filename)
        {
            Open(filename, 0, 0, 0);
        }

        /// <summary>
        /// This overload returns nothing, so callers check Ptr against IntPtr.Zero to learn whether
        /// the open worked.
        /// </summary>
        public void Open(String filename, uint mode, int offset, int length)
        {
            Dispose();

            // Encode the string in a buffer
            byte[] fileBytes = Encoding.Default.GetBytes(filename + '\0');

            // Pin the buffer
            GCHandle fileHandle = GCHandle.Alloc(fileBytes, GCHandleType.Pinned);

            // fmod takes a c-style ANSI string; on .NET Framework and Mono the pinned address is the first byte
            IntPtr fileName = fileHandle.AddrOfPinnedObject();

            // Make the call
            _ptr = FSOUND_Stream_Open(fileName, mode, offset, length);

            // Free the pinned ptr
            if (fileHandle.IsAllocated)
            {
                fileHandle.Free();
            }
        }

        /// <summary>
        /// The pointer is passed straight through with no pinning or copying, so the caller owns
        /// the memory behind data.
        /// </summary>
        public void Open(IntPtr data, uint mode, int offset, int length)
        {
            Dispose();

            _ptr = FSOUND_Stream_Open(data, mode, offset, length);
        }

        public int Time
        {
            // With no open stream this passes IntPtr.Zero to the native call.
            get { return FSOUND_Stream_GetTime(_ptr); }
        }

        public void Dispose()
        {
            // Free stream resources when container is disposed
            if (_ptr != IntPtr.Zero)
            {
                FSOUND_Stream_Close(_ptr);
                // Zeroing the handle makes later Dispose calls, including the finalizer's, skip
                // the close.
                _ptr = IntPtr.Zero;
            }
        }

        #region C Import Declarations
        [DllImport("fmodce", SetLastError = true)]
        private static extern sbyte FSOUND_Stream_Close(IntPtr ptr);

        [DllImport("fmodce", SetLastError = true)]
        private static extern IntPtr FSOUND_Stream_Open(IntPtr name_or_data, uint mode, int offset, int length);

        [DllImport("fmodce", SetLastError = true)]
        private static extern int FSOUND_Stream_GetTime(IntPtr ptr);
        #endregion
    }
}
