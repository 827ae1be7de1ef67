/*
 * Tests the fmod wrappers on sound files in the data folder beside the test assembly. It covers
 * module loading and disposal, and opening streams from a file or from pinned memory. It also
 * checks that FMOD raises StreamEnded once for a stream played to its end, but not for one stopped
 * early. The timing tests rest on sleeps, so tone.mp3 and short.mp3 must each end within about 1.5
 * seconds of play, and tone.mp3 must still be playing at 300.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using WiFiTunes;
using Xunit;

namespace Tests
{
    public class AudioTests
    {
        static string Data(string name)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(AudioTests).Assembly.Location), "data", name);
        }

        [Fact]
        public void ModuleLoadsAndDisposeFreesIt()
        {
            FMUSIC_Module module = new FMUSIC_Module();
            Assert.True(module.Open(Data("tiny.mod"), 0, 0, 0));
            module.Dispose();
            Assert.Equal(IntPtr.Zero, module.Ptr);
        }

        [Fact]
        public void FileThatIsNotAModuleDoesNotLoad()
        {
            Assert.False(new FMUSIC_Module().Open(Data("tone.mp3"), 0, 0, 0));
        }

        [Theory]
        [InlineData("tone.mp3", false)]
        [InlineData("short.mp3", true)]
        public void StreamFromFileOrMemoryPlaysToItsEnd(string name, bool fromMemory)
        {
            byte[] bytes = File.ReadAllBytes(Data(name));
            // The pin is freed only after the stream is disposed, so the address passed to Open
            // stays valid while the stream plays.
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            FSOUND_Stream stream = new FSOUND_Stream();
            if (fromMemory)
                stream.Open(pin.AddrOfPinnedObject(), 0x8000, 0, bytes.Length);
            else
                stream.Open(Data(name));
            int ended = 0;
            FMOD fmod = new FMOD();
            // Interlocked because StreamEnded is raised on fmod's thread, not the test's.
            fmod.StreamEnded += () => Interlocked.Increment(ref ended);
            fmod.SetCallback(stream);
            fmod.Stream_Play(0, stream);
            Thread.Sleep(300);
            Assert.InRange(stream.Time, 100, 400);
            Thread.Sleep(1200);
            // After 300 + 1200 of sleep the stream must have ended exactly once; a second end
            // event would make this 2.
            Assert.Equal(1, ended);
            // Keeps fmod alive, and with it the end-callback delegate that fmod holds only by
            // native pointer, until the end event has had its chance to fire.
            GC.KeepAlive(fmod);
            stream.Dispose();
            pin.Free();
        }

        [Fact]
        public void GarbageDoesNotOpen()
        {
            byte[] garbage = new byte[200000];
            // Seeded, so the same 200000 bytes are tried on every run.
            new Random(1).NextBytes(garbage);
            GCHandle pin = GCHandle.Alloc(garbage, GCHandleType.Pinned);
            FSOUND_Stream stream = new FSOUND_Stream();
            stream.Open(pin.AddrOfPinnedObject(), 0x8000, 0, garbage.Length);
            // Only the outcome of Open is checked, so the buffer is unpinned at once; a rejected
            // stream keeps a zero Ptr.
            pin.Free();
            Assert.Equal(IntPtr.Zero, stream.Ptr);
        }

        [Fact]
        public void StoppedStreamDoesNotRaiseStreamEnded()
        {
            FSOUND_Stream stream = new FSOUND_Stream();
            stream.Open(Data("tone.mp3"));
            bool ended = false;
            FMOD fmod = new FMOD();
            fmod.StreamEnded += () => ended = true;
            fmod.SetCallback(stream);
            fmod.Stream_Play(0, stream);
            Thread.Sleep(200);
            fmod.Stream_Stop(stream);
            Thread.Sleep(1200);
            // Stopping must not count as reaching the end, even after the time that tone.mp3 would
            // need to finish.
            Assert.False(ended);
            stream.Dispose();
        }
    }
}
