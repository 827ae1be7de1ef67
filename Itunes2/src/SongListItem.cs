/*
 * Builds a list row from a track, showing name, artist, length as m:ss, album, genre and rating,
 * and keeps the track.
 */
using System;
using System.Windows.Forms;
using WiFiTunes;

namespace Itunes2 {
	/// <summary>
	/// Summary description for SongListItem.
	/// </summary>
	public class SongListItem : ListViewItem {
		public Track track;

		public SongListItem(Track track) : base (track.TrackName) {
			// Add song info
			SubItems.Add(track.ArtistName);
			// Length is in milliseconds: 215000 becomes 3:35.
			int time_total = track.Length / 1000;
			int time_min = time_total / 60;
			int time_sec = time_total % 60;
			SubItems.Add(time_min + ":" + String.Format("{0:00}",time_sec));
			SubItems.Add(track.AlbumName);
			SubItems.Add (track.Genre);
			SubItems.Add (""+track.Rating);

			this.track = track;
		}
	}
}
