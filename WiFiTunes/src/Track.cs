using System;
using System.Net;

namespace WiFiTunes
{
    /// <summary>
    /// One song of a shared library, as listed by the library's items (adbs).
    /// </summary>
    [Serializable]
    public class Track
    {
        public int TrackId;
        public string TrackName;
        public string ArtistName;
        public string AlbumName;
        public string Genre;
        /// <summary>Length in milliseconds.</summary>
        public int Length;
        /// <summary>File extension of the song: "mp3", "m4a", ...</summary>
        public string Format;
        /// <summary>0 to 100.</summary>
        public int Rating;

        // Not cached: a track read from the cache is given the connection that read it.
        [NonSerialized]
        internal Itunes45Connection connection;

        /// <summary>
        /// A new request for the song's stream, in the session of the connection that listed it.
        /// </summary>
        public WebRequest TrackWebRequest
        {
            get
            {
                return connection.Request("/databases/" + connection.Databases[0].getId() + "/items/" + TrackId + "." + Format);
            }
        }
    }

    /// <summary>
    /// One entry of a playlist: the song it holds.
    /// </summary>
    [Serializable]
    public class PlaylistItem
    {
        /// <summary>The TrackId of the song.</summary>
        public int PlaylistItemId;
    }
}
