using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WiFiTunes
{
    /// <summary>
    /// Owns one native song handle; _ptr is IntPtr.Zero whenever no song is loaded.
    /// </summary>
    public class FMUSIC_Module : IDisposable
    {
        private IntPtr _ptr;

        public IntPtr Ptr
        {
            get { return _ptr; }
        }

        public FMUSIC_Module()
        {
            _ptr = IntPtr.Zero;
        }

        ~FMUSIC_Module()
        {
            Dispose();
        }

        public void Open(String filename)
        {
            Open(filename, 0, 0, 0);
        }

        public bool Open(String filename, uint mode, int offset, int length)
        {
            // Releases any song already loaded so reopening does not leak the previous handle.
            Dispose();

            // Encode the string in a buffer
            byte[] fileBytes = Encoding.Default.GetBytes(filename + '\0');

            // Pin the buffer
            GCHandle fileHandle = GCHandle.Alloc(fileBytes, GCHandleType.Pinned);

            // fmod takes a c-style ANSI string; on .NET Framework and Mono the pinned address is the first byte
            IntPtr fileName = fileHandle.AddrOfPinnedObject();

            // Make the call
            _ptr = FMUSIC_LoadSongEx(fileName, offset, length, mode, IntPtr.Zero, 0);

            // Free the pinned ptr
            if (fileHandle.IsAllocated)
            {
                fileHandle.Free();
            }

            // True only when the native loader returned a non-zero handle; on failure the object
            // is left empty.
            return (_ptr != IntPtr.Zero);
        }

        public void Dispose()
        {
            // Free song resources when container is disposed
            if (_ptr != IntPtr.Zero)
            {
                FMUSIC_FreeSong(_ptr);
                // Clearing the handle makes a second Dispose, such as the finalizer after an
                // explicit call, do nothing.
                _ptr = IntPtr.Zero;
            }
        }

        #region C Import Declarations
        [DllImport("fmodce", SetLastError = true)]
        private static extern IntPtr FMUSIC_LoadSongEx(IntPtr name_or_data, int offset, int length, uint mode, IntPtr sample, int samplecount);

        [DllImport("fmodce", SetLastError = true)]
        private static extern IntPtr FMUSIC_LoadSong(IntPtr name_or_data);

        [DllImport("fmodce", SetLastError = true)]
        private static extern sbyte FMUSIC_FreeSong(IntPtr music);
        #endregion
    }
}
