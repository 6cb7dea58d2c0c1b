using System;
using System.ComponentModel.DataAnnotations;

namespace VKMusicDb {

  /// <summary>
  /// A track saved for offline listening, keyed by its UriTrack, so each URI can be saved only
  /// once.
  /// </summary>
  public class SavedAudioTrack {

    [Key]
    public string UriTrack { get; set; }

    /// <summary>
    /// Этот параметр для конвертации EntityId
    /// </summary>
    [Required]
    public string Id { get; set; }

    public SaveStates SaveState { get; set; }

    [Required]
    public string Artist { get; set; }

    [Required]
    public string Title { get; set; }

    [Required]
    public string Duration { get; set; }

    [Required]
    public byte[] Icon { get; set; }

    /// <summary>
    /// Current state for caching (Bytes)
    /// </summary>
    public long AlreadyCachedBytes { get; set; }

    /// <summary>
    /// Total size track (Bytes)
    /// </summary>
    public long ContentLength { get; set; }

    /// <summary>
    /// The column name must match this property name character for character. Null means no caching
    /// error has been recorded.
    /// </summary>
    public string СacheError { get; set; }

    /// <summary>
    /// Taken from local time when the object is created.
    /// </summary>
    public DateTime CreatedOn { get; set; } = DateTime.Now;
  }

}
