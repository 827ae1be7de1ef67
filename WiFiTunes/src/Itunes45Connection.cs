using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace WiFiTunes
{
    /// <summary>
    /// Thrown by connect() when the library cannot be logged in to: it refuses (iTunes answers
    /// 503 past its maximum of users) or cannot be reached.
    /// </summary>
    public class ItunesException : Exception
    {
        public ItunesException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// A database of a shared library (avdb).
    /// </summary>
    public class Database
    {
        private int id;

        public Database(int id)
        {
            this.id = id;
        }

        public int getId()
        {
            return id;
        }
    }

    /// <summary>
    /// A session with an iTunes library shared over DAAP. connect() logs in and reads the
    /// library's songs and playlists, from the cache file when asked to and one exists.
    /// </summary>
    public class Itunes45Connection
    {
        private const string TrackMeta = "dmap.itemid,dmap.itemname,daap.songartist,daap.songalbum,daap.songgenre,daap.songtime,daap.songformat,daap.songuserrating";

        private string address;
        private int port;
        private string name;
        private string cacheDir;
        private bool cache;
        private int sessionId;
        private Database[] databases;
        private Track[] tracks;
        private Hashtable playlists;

        public Itunes45Connection(string address, int port, string name, string cacheDir, bool cache)
        {
            this.address = address;
            this.port = port;
            this.name = name;
            this.cacheDir = cacheDir;
            this.cache = cache;
        }

        public Database[] Databases
        {
            get { return databases; }
        }

        /// <summary>
        /// Playlist name to its PlaylistItem[]; the main playlist of all songs is among them.
        /// </summary>
        public Hashtable Playlists
        {
            get { return playlists; }
        }

        public void connect()
        {
            try
            {
                Get("/server-info");
                sessionId = Int(Get("/login")["mlid"]);
            }
            catch(WebException e)
            {
                throw new ItunesException("Could not log in to " + name + ": " + e.Message, e);
            }
            int revision = Int(Get("/update?revision-number=1")["musr"]);
            ArrayList dbs = Listing(Get("/databases?revision-number=" + revision));
            databases = new Database[dbs.Count];
            for(int i = 0; i < dbs.Count; i++)
            {
                databases[i] = new Database(Int(((Hashtable)dbs[i])["miid"]));
            }

            string file = cacheDir + "\\" + name + ".cache";
            if(cache && File.Exists(file))
            {
                using(FileStream f = File.OpenRead(file))
                {
                    object[] lib = (object[])new BinaryFormatter().Deserialize(f);
                    tracks = (Track[])lib[0];
                    playlists = (Hashtable)lib[1];
                }
                foreach(Track t in tracks)
                {
                    t.connection = this;
                }
                return;
            }
            Download(databases[0].getId(), revision);
            if(cache)
            {
                using(FileStream f = File.Create(file))
                {
                    new BinaryFormatter().Serialize(f, new object[] { tracks, playlists });
                }
            }
        }

        /// <summary>
        /// Logs out, which frees the session on the library; with no session, as after a refused
        /// login, there is nothing to log out of.
        /// </summary>
        public void disconnect()
        {
            if(sessionId == 0)
            {
                return;
            }
            Request("/logout").GetResponse().Close();
            sessionId = 0;
        }

        /// <summary>
        /// The songs read at connect; a shared library has one database.
        /// </summary>
        public Track[] getTracklist(int databaseId)
        {
            return tracks;
        }

        private void Download(int database, int revisionNumber)
        {
            string db = "/databases/" + database;
            string revision = "&revision-number=" + revisionNumber;
            ArrayList items = Listing(Get(db + "/items?type=music&meta=" + TrackMeta + revision));
            tracks = new Track[items.Count];
            for(int i = 0; i < items.Count; i++)
            {
                Hashtable h = (Hashtable)items[i];
                Track t = new Track();
                t.TrackId = Int(h["miid"]);
                t.TrackName = Str(h["minm"]);
                t.ArtistName = Str(h["asar"]);
                t.AlbumName = Str(h["asal"]);
                t.Genre = Str(h["asgn"]);
                t.Length = Int(h["astm"]);
                t.Format = Str(h["asfm"]);
                t.Rating = Int(h["asur"]);
                t.connection = this;
                tracks[i] = t;
            }

            playlists = new Hashtable();
            foreach(Hashtable pl in Listing(Get(db + "/containers?meta=dmap.itemid,dmap.itemname" + revision)))
            {
                ArrayList songs = Listing(Get(db + "/containers/" + Int(pl["miid"]) + "/items?type=music&meta=dmap.itemid" + revision));
                PlaylistItem[] data = new PlaylistItem[songs.Count];
                for(int i = 0; i < songs.Count; i++)
                {
                    data[i] = new PlaylistItem();
                    data[i].PlaylistItemId = Int(((Hashtable)songs[i])["miid"]);
                }
                playlists[Str(pl["minm"])] = data;
            }
        }

        /// <summary>
        /// A request for path on the library, in the session once logged in.
        /// </summary>
        internal WebRequest Request(string path)
        {
            if(sessionId != 0)
            {
                path += (path.IndexOf('?') < 0 ? "?" : "&") + "session-id=" + sessionId;
            }
            return WebRequest.Create("http://" + address + ":" + port + path);
        }

        /// <summary>
        /// Fetches path and gives the fields inside the response's outer container, code to value.
        /// </summary>
        private Hashtable Get(string path)
        {
            MemoryStream body = new MemoryStream();
            using(WebResponse resp = Request(path).GetResponse())
            {
                resp.GetResponseStream().CopyTo(body);
            }
            return Fields(body.ToArray(), 8, (int)body.Length, null);
        }

        /// <summary>
        /// The fields of each item (mlit) of a response's listing (mlcl).
        /// </summary>
        private static ArrayList Listing(Hashtable response)
        {
            ArrayList items = new ArrayList();
            byte[] list = (byte[])response["mlcl"];
            Fields(list, 0, list.Length, items);
            return items;
        }

        /// <summary>
        /// Reads DMAP items (four-letter code, four-byte big-endian length, data) from pos to end.
        /// Items coded mlit go, as their own fields, to items when it is given.
        /// </summary>
        private static Hashtable Fields(byte[] b, int pos, int end, ArrayList items)
        {
            Hashtable fields = new Hashtable();
            while(pos + 8 <= end)
            {
                string code = Encoding.ASCII.GetString(b, pos, 4);
                int len = (b[pos + 4] << 24) | (b[pos + 5] << 16) | (b[pos + 6] << 8) | b[pos + 7];
                byte[] data = new byte[len];
                Array.Copy(b, pos + 8, data, 0, len);
                if(code == "mlit" && items != null)
                {
                    items.Add(Fields(data, 0, len, null));
                }
                else
                {
                    fields[code] = data;
                }
                pos += 8 + len;
            }
            return fields;
        }

        private static int Int(object data)
        {
            int n = 0;
            if(data != null)
            {
                foreach(byte b in (byte[])data)
                {
                    n = (n << 8) | b;
                }
            }
            return n;
        }

        private static string Str(object data)
        {
            return data == null ? "" : Encoding.UTF8.GetString((byte[])data);
        }
    }
}
