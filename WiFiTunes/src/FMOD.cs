using System;
using System.Runtime.InteropServices;

namespace WiFiTunes
{
    public delegate void StreamEnded();

    /// <summary>
    /// Plays and stops streams and raises StreamEnded, on fmod's thread, when one plays to its end.
    /// </summary>
    public class FMOD
    {
        private delegate sbyte StreamCallback(IntPtr stream, IntPtr buff, int len, IntPtr userdata);

        public event StreamEnded StreamEnded;

        // fmod keeps only a native pointer to this delegate, so the field keeps it from being
        // collected while a stream can still call it.
        private StreamCallback endCallback;

        public FMOD()
        {
            endCallback = new StreamCallback(OnStreamEnd);
            FSOUND_Init(44100, 16, 0);
        }

        public void SetCallback(FSOUND_Stream stream)
        {
            FSOUND_Stream_SetEndCallback(stream.Ptr, endCallback, IntPtr.Zero);
        }

        public void Stream_Play(int channel, FSOUND_Stream stream)
        {
            FSOUND_Stream_Play(channel, stream.Ptr);
        }

        public void Stream_Stop(FSOUND_Stream stream)
        {
            FSOUND_Stream_Stop(stream.Ptr);
        }

        private sbyte OnStreamEnd(IntPtr stream, IntPtr buff, int len, IntPtr userdata)
        {
            StreamEnded handler = StreamEnded;
            if (handler != null)
            {
                handler();
            }
            return 1;
        }

        #region C Import Declarations
        [DllImport("fmodce", SetLastError = true)]
        private static extern sbyte FSOUND_Init(int mixrate, int maxsoftwarechannels, uint flags);

        [DllImport("fmodce", SetLastError = true)]
        private static extern int FSOUND_Stream_Play(int channel, IntPtr stream);

        [DllImport("fmodce", SetLastError = true)]
        private static extern sbyte FSOUND_Stream_Stop(IntPtr stream);

        [DllImport("fmodce", SetLastError = true)]
        private static extern sbyte FSOUND_Stream_SetEndCallback(IntPtr stream, StreamCallback callback, IntPtr userdata);
        #endregion
    }
}
