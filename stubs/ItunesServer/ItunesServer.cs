// Stand-in for iTunes' library sharing: a plain DAAP server on 127.0.0.1 for a library read from
// a folder (audio files and index.txt), registered in the Rendezvous stand-in's folder while it runs.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using Mono.Unix;
using Mono.Unix.Native;

namespace Stubs
{
    public class ItunesServer
    {
        private string folder;
        private int port;
        private int maxUsers;
        private string name;
        private string registration;
        // Per track, the fields of its index line; a track's id is its place + 1.
        private ArrayList tracks = new ArrayList();
        // Playlist names, the main one first; a playlist's id is its place + 1.
        private ArrayList playlists = new ArrayList();
        private Hashtable sessions = new Hashtable();
        private int nextSession = 1;
        private HttpListener listener = new HttpListener();

        /// <summary>
        /// Reads folder/index.txt: lines starting with '#' are comments, the first other line is
        /// the share name, then one track a line, fields split by tabs: file, name, artist,
        /// album, genre, length (ms), rating (0-100), playlists split by commas.
        /// </summary>
        public ItunesServer(string folder, int port, int maxUsers)
        {
            this.folder = folder;
            this.port = port;
            this.maxUsers = maxUsers;
            foreach(string line in File.ReadAllLines(Path.Combine(folder, "index.txt")))
            {
                if(line.Trim() == "" || line.StartsWith("#"))
                {
                    continue;
                }
                if(name == null)
                {
                    name = line.Trim();
                    playlists.Add(name);
                    continue;
                }
                string[] f = line.Split('\t');
                tracks.Add(f);
                foreach(string pl in f[7].Split(','))
                {
                    if(pl != "" && !playlists.Contains(pl))
                    {
                        playlists.Add(pl);
                    }
                }
            }
        }

        public string Name
        {
            get { return name; }
        }

        public void Start()
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(OnContext, null);

            string dir = Path.Combine(Environment.GetEnvironmentVariable("RENDEZVOUS_DIR") ?? "/tmp/rendezvous", "_daap._tcp");
            Directory.CreateDirectory(dir);
            registration = Path.Combine(dir, name);
            string temp = Path.Combine(dir, "." + name);
            File.WriteAllText(temp, "127.0.0.1:" + port + "\n");
            File.Delete(registration);
            File.Move(temp, registration);
        }

        public void Stop()
        {
            if(listener.IsListening)
            {
                File.Delete(registration);
                listener.Close();
            }
        }

        private void OnContext(IAsyncResult ar)
        {
            HttpListenerContext c;
            try
            {
                c = listener.EndGetContext(ar);
            }
            catch(Exception)
            {
                return;
            }
            listener.BeginGetContext(OnContext, null);

            int status = 200;
            byte[] body;
            lock(sessions)
            {
                // The meta, type and revision-number parameters are ignored in this stub: every
                // listing carries the same fields whatever the query names. iTunes returns only
                // the fields asked for in meta.
                body = Answer(c.Request.Url.AbsolutePath, c.Request.QueryString["session-id"], ref status);
            }
            c.Response.StatusCode = status;
            c.Response.ContentType = c.Request.Url.AbsolutePath.Contains(".") ? "audio/mpeg" : "application/x-dmap-tagged";
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        private byte[] Answer(string path, string session, ref int status)
        {
            byte[] none = new byte[0];
            string[] p = path.Split('/');
            if(path == "/server-info")
            {
                return Node("msrv", Node("mstt", Int(200)), Node("mpro", Int(0x20000)), Node("apro", Int(0x30000)), Node("minm", Str(name)));
            }
            if(path == "/login")
            {
                if(sessions.Count >= maxUsers)
                {
                    status = 503;
                    return none;
                }
                int id = nextSession++;
                sessions[id.ToString()] = id;
                return Node("mlog", Node("mstt", Int(200)), Node("mlid", Int(id)));
            }
            if(session == null || !sessions.Contains(session))
            {
                status = 403;
                return none;
            }
            if(path == "/logout")
            {
                sessions.Remove(session);
                status = 204;
                return none;
            }
            if(path == "/update")
            {
                return Node("mupd", Node("mstt", Int(200)), Node("musr", Int(1)));
            }
            if(path == "/databases")
            {
                return Listing("avdb", Node("mlit", Node("miid", Int(1)), Node("minm", Str(name)), Node("mimc", Int(tracks.Count))));
            }
            ArrayList items = new ArrayList();
            if(p.Length == 4 && p[3] == "items")
            {
                for(int i = 0; i < tracks.Count; i++)
                {
                    string[] f = (string[])tracks[i];
                    items.Add(Node("mlit", Node("mikd", new byte[] { 2 }), Node("miid", Int(i + 1)), Node("minm", Str(f[1])),
                        Node("asar", Str(f[2])), Node("asal", Str(f[3])), Node("asgn", Str(f[4])), Node("astm", Int(int.Parse(f[5]))),
                        Node("asfm", Str(Path.GetExtension(f[0]).Substring(1))), Node("asur", new byte[] { byte.Parse(f[6]) })));
                }
                return Listing("adbs", (byte[][])items.ToArray(typeof(byte[])));
            }
            if(p.Length == 4 && p[3] == "containers")
            {
                for(int i = 0; i < playlists.Count; i++)
                {
                    items.Add(Node("mlit", Node("miid", Int(i + 1)), Node("minm", Str((string)playlists[i])), Node("abpl", new byte[] { (byte)(i == 0 ? 1 : 0) })));
                }
                return Listing("aply", (byte[][])items.ToArray(typeof(byte[])));
            }
            if(p.Length == 6 && p[3] == "containers" && p[5] == "items")
            {
                string pl = (string)playlists[int.Parse(p[4]) - 1];
                for(int i = 0; i < tracks.Count; i++)
                {
                    if(pl == name || Array.IndexOf(((string[])tracks[i])[7].Split(','), pl) >= 0)
                    {
                        items.Add(Node("mlit", Node("mikd", new byte[] { 2 }), Node("miid", Int(i + 1)), Node("mcti", Int(i + 1))));
                    }
                }
                return Listing("apso", (byte[][])items.ToArray(typeof(byte[])));
            }
            if(p.Length == 5 && p[3] == "items")
            {
                string[] f = (string[])tracks[int.Parse(p[4].Split('.')[0]) - 1];
                return File.ReadAllBytes(Path.Combine(folder, f[0]));
            }
            status = 404;
            return none;
        }

        private static byte[] Listing(string code, params byte[][] items)
        {
            return Node(code, Node("mstt", Int(200)), Node("muty", new byte[] { 0 }), Node("mtco", Int(items.Length)),
                Node("mrco", Int(items.Length)), Node("mlcl", items));
        }

        /// <summary>
        /// A DMAP item: four-letter code, four-byte big-endian length, then the data given.
        /// </summary>
        private static byte[] Node(string code, params byte[][] data)
        {
            MemoryStream m = new MemoryStream();
            m.Write(Encoding.ASCII.GetBytes(code), 0, 4);
            m.Write(new byte[4], 0, 4);
            foreach(byte[] d in data)
            {
                m.Write(d, 0, d.Length);
            }
            byte[] b = m.ToArray();
            Array.Copy(Int(b.Length - 8), 0, b, 4, 4);
            return b;
        }

        private static byte[] Int(int n)
        {
            return new byte[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
        }

        private static byte[] Str(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// ItunesServer.exe library-folder port [max users, default 5]
        /// </summary>
        public static void Main(string[] args)
        {
            ItunesServer server = new ItunesServer(args[0], int.Parse(args[1]), args.Length > 2 ? int.Parse(args[2]) : 5);
            server.Start();
            Console.WriteLine("Sharing " + server.Name + " on 127.0.0.1:" + args[1]);
            UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
            server.Stop();
        }
    }
}
