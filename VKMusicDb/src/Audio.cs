/*
 * Entity mapped to the Audios table: string key, playback flags, a play count, and last-played and
 * creation times.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace VKMusicDb {

  public class Audio {

    [Key]
    public string Id { get; set; }

    public string UriTrack { get; set; }

    public bool IsPlay { get; set; }

    public bool IsView { get; set; }

    public int TotalPlayback { get; set; }

    public DateTime LastPlay { get; set; }

    public DateTime CreatedOn { get; set; } = DateTime.Now;
  }

}
