/*
 * Runs Itunes45Connection against ItunesServer instances on loopback, each serving a library
 * written to a new temporary folder. The tests check the listing of songs and playlists, the
 * streaming of a song, refusal past the maximum of users, and reading the library from the cache.
 * Serve stores the port in a field that Connect reads, so Connect talks to the server started
 * last. Dispose, which xUnit calls after each test, stops that test's servers and deletes its
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Stubs;
using WiFiTunes;
using Xunit;

namespace Tests
{
    public class LibraryTests : IDisposable
    {
        int port;
        List<string> dirs = new List<string>();
        List<ItunesServer> servers = new List<ItunesServer>();

        public void Dispose()
        {
            servers.ForEach(s => s.Stop());
            dirs.ForEach(d => Directory.Delete(d, true));
        }

        // A library in a new folder: a song One (mp3, in Mix) and a song Two (m4a); its share name is Lib.
        string Library(string firstName)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            dirs.Add(dir);
            Directory.CreateDirectory(dir);
            // The comment line is skipped, Lib becomes the share name, and the second track's
            // empty playlist field puts it in the main playlist only.
            File.WriteAllText(Path.Combine(dir, "index.txt"), "# test\nLib\n" +
                "one.mp3\t" + firstName + "\tArtist1\tAlbum1\tRock\t215000\t80\tMix\n" +
                "two.m4a\tTwo\tArtist2\tAlbum2\tPop\t1000\t20\t\n");
            // 70000 bytes of a repeating 0-255 pattern, so the streamed body can be compared byte
            // for byte and by length.
            File.WriteAllBytes(Path.Combine(dir, "one.mp3"), Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());
            File.WriteAllBytes(Path.Combine(dir, "two.m4a"), new byte[] { 1, 2, 3 });
            return dir;
        }

        ItunesServer Serve(string dir, int maxUsers)
        {
            // Binding to port 0 makes the system pick a free loopback port, which is released
            // again for the server to take.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            ItunesServer s = new ItunesServer(dir, port, maxUsers);
            s.Start();
            servers.Add(s);
            return s;
        }

        Itunes45Connection Connect(string cacheDir, bool cache)
        {
            // The name must be Lib, the share name, because connect names the cache file after it:
            // Lib.cache.
            Itunes45Connection c = new Itunes45Connection("127.0.0.1", port, "Lib", cacheDir, cache);
            c.connect();
            return c;
        }

        [Fact]
        public void ReadsLibraryAndStreamsSongWithoutCache()
        {
            string dir = Library("One");
            Serve(dir, 5);
            Itunes45Connection c = Connect(dir, false);

            Track[] tracks = c.getTracklist(c.Databases[0].getId());
            Track one = tracks.Single(t => t.TrackName == "One");
            Assert.Equal(new object[] { "Artist1", "Album1", "Rock", 215000, "mp3", 80 },
                new object[] { one.ArtistName, one.AlbumName, one.Genre, one.Length, one.Format, one.Rating });
            // Lib is the main playlist and holds every song, so it has both.
            Assert.Equal(2, ((PlaylistItem[])c.Playlists["Lib"]).Length);
            // Mix holds only One, and the ids in a playlist are TrackIds.
            Assert.Equal(new[] { one.TrackId }, ((PlaylistItem[])c.Playlists["Mix"]).Select(p => p.PlaylistItemId));

            using(WebResponse resp = one.TrackWebRequest.GetResponse())
            {
                MemoryStream song = new MemoryStream();
                resp.GetResponseStream().CopyTo(song);
                Assert.Equal(70000, resp.ContentLength);
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "one.mp3")), song.ToArray());
            }
            // With cache false, no cache file may be written.
            Assert.False(File.Exists(Path.Combine(dir, "Lib.cache")));
            c.disconnect();
        }

        [Fact]
        public void FullLibraryRefusesUntilSessionIsFreed()
        {
            Serve(Library("One"), 1);
            // With cache false the cache folder is never touched, so null will do.
            Itunes45Connection c = Connect(null, false);
            // The one allowed session is taken, so this login gets 503, and connect turns the
            // WebException into ItunesException.
            Assert.Throws<ItunesException>(() => Connect(null, false));
            c.disconnect();
            // disconnect freed the session, so a new login succeeds.
            Connect(null, false).disconnect();
        }

        [Fact]
        public void CachedLibraryIsReadInsteadOfDownloaded()
        {
            string cacheDir = Library("One");
            ItunesServer server = Serve(cacheDir, 5);
            // The first connect with cache true downloads the library and writes Lib.cache into
            // the library folder.
            Connect(cacheDir, true).disconnect();
            server.Stop();
            Assert.True(File.Exists(Path.Combine(cacheDir, "Lib.cache")));

            // A second library, also shared as Lib, whose first song is named Changed; finding One
            // proves the songs came from the cache, not the server.
            Serve(Library("Changed"), 5);
            Itunes45Connection c = Connect(cacheDir, true);
            Track one = c.getTracklist(c.Databases[0].getId()).Single(t => t.TrackName == "One");
            Assert.Equal(one.TrackId, ((PlaylistItem[])c.Playlists["Mix"])[0].PlaylistItemId);
            // Tracks read from the cache are given the new connection, so the request carries its
            // session and reaches the new server, whose one.mp3 is also 70000 bytes.
            using(WebResponse resp = one.TrackWebRequest.GetResponse())
            {
                Assert.Equal(70000, resp.ContentLength);
            }
            c.disconnect();
        }
    }
}
