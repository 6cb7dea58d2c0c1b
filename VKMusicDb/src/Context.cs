/*
 * Entity Framework Core context over a SQLite database file, exposing the Audios and
 * SavedAudioTracks tables and declaring secondary indexes on both entities.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;

namespace VKMusicDb {

  public class Context : DbContext {

    // DB Tables
    public DbSet<Audio> Audios { get; set; }

    public DbSet<SavedAudioTrack> SavedAudioTracks { get; set; }

    /// <summary>
    /// Parameterless constructor leaves all configuration to OnConfiguring.
    /// </summary>
    public Context() { }

    public Context(DbContextOptions<Context> options) : base(options) { }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
      // Same file path that DesignTimeDbContextFactory builds, so design-time migrations and the
      // running app share one database.
      string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "vkmusic.db");

      optionsBuilder.UseSqlite($"Filename={path}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder) {
      // Audio
      modelBuilder.Entity<Audio>().HasIndex(a => a.TotalPlayback);
      modelBuilder.Entity<Audio>().HasIndex(a => a.UriTrack);

      // SavedAudioTrack
      modelBuilder.Entity<SavedAudioTrack>().HasIndex(a => a.SaveState);
      modelBuilder.Entity<SavedAudioTrack>().HasIndex(a => a.Artist);
      modelBuilder.Entity<SavedAudioTrack>().HasIndex(a => a.Title);
      modelBuilder.Entity<SavedAudioTrack>().HasIndex(a => a.Id);
    }

  }

}
