using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using VKMusicDb;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Shares the "Home" collection with AppTests, so xUnit never runs them at the same time.
    /// </summary>
    [Collection("Home")]
    public class DatabaseTests
    {
        /// <summary>
        /// Returns each row as its columns joined by "|". A NULL turns into an empty string.
        /// </summary>
        static string[] Query(string db, string sql)
        {
            using var connection = new SqliteConnection($"Filename={db}");
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new System.Collections.Generic.List<string>();
            while (reader.Read())
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i).ToString())));
            return rows.ToArray();
        }

        [Fact]
        public void MigrateCreatesTablesOfTheThreeMigrations()
        {
            // Context opens the database under the home that Home.Fresh prepares, at this path.
            string db = Path.Combine(Home.Fresh(), "Documents", "vkmusic.db");
            using (var context = new Context())
                context.Database.Migrate();

            Assert.Equal(3, Query(db, "SELECT MigrationId FROM __EFMigrationsHistory").Length);
            // name|notnull|pk of each column
            Assert.Equal(new[] { "CreatedOn|1|0", "Id|1|1", "IsPlay|1|0", "IsView|1|0", "LastPlay|1|0", "TotalPlayback|1|0", "UriTrack|0|0" },
                Query(db, "SELECT name, \"notnull\", pk FROM pragma_table_info('Audios') ORDER BY name"));
            Assert.Equal(new[] { "AlreadyCachedBytes|1|0", "Artist|1|0", "ContentLength|1|0", "CreatedOn|1|0", "Duration|1|0", "Icon|1|0", "Id|1|0", "SaveState|1|0", "Title|1|0", "UriTrack|1|1", "СacheError|0|0" },
                Query(db, "SELECT name, \"notnull\", pk FROM pragma_table_info('SavedAudioTracks') ORDER BY name"));
            Assert.Equal(new[] { "IX_Audios_TotalPlayback", "IX_Audios_UriTrack", "IX_SavedAudioTracks_Artist", "IX_SavedAudioTracks_Id", "IX_SavedAudioTracks_SaveState", "IX_SavedAudioTracks_Title" },
                Query(db, "SELECT name FROM sqlite_master WHERE type = 'index' AND name LIKE 'IX_%' ORDER BY name"));
        }

        [Fact]
        public void RowsSaveAndReadBackThroughTheDesignTimeFactory()
        {
            Home.Fresh();
            using (var context = new Context())
            {
                context.Database.Migrate();
                context.Audios.Add(new Audio { Id = "1_2", UriTrack = "http://h/t.wav", IsPlay = true, TotalPlayback = 3 });
                context.SavedAudioTracks.Add(new SavedAudioTrack { UriTrack = "http://h/t.wav", Id = "1_2", Artist = "A", Title = "T", Duration = "3", Icon = new byte[] { 1, 2 }, SaveState = SaveStates.Saved });
                context.SaveChanges();
            }
            // The design-time factory must open the same file that Context wrote.
            using (var context = new DesignTimeDbContextFactory().CreateDbContext(new string[0]))
            {
                Assert.Equal(3, context.Audios.Single(a => a.UriTrack == "http://h/t.wav").TotalPlayback);
                var track = context.SavedAudioTracks.Single(t => t.Id == "1_2");
                Assert.Equal(new byte[] { 1, 2 }, track.Icon);
                Assert.Equal(SaveStates.Saved, track.SaveState);
                // A nullable column that was never set reads back as null.
                Assert.Null(track.СacheError);
            }
        }
    }
}
