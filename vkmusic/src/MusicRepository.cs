/*
 * Holds a static list of Track records shared across the app, each carrying a track's id, title,
 * artist, duration, icon bitmap, and icon and audio URIs.
 */
using Android.Graphics;
using System.Collections.Generic;
using VkApi;

namespace vkmusic
{
	public class MusicRepository
	{
		public static List<Track>	Data = new List<MusicRepository.Track>();
		public MusicRepository()
		{			
		}

		public class Track
		{			
			public string	IdFull = "";

			public Bitmap	Icon;
			public string 	Title = "";
			public string	Artist = "";
			public string	UriIcon = "";
			public string	UriTrack = "";
			public string	Duration = "";
		}
	}
}
