/*
 * Second migration, applied after Init: Up adds a nullable UriTrack column and its index to
 * Audios, and creates SavedAudioTracks keyed by UriTrack with indexes on Artist, SaveState and
 * Title. Down reverses this in the opposite order: it drops the new table first, then the Audios
 * index, then its column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace VKMusicDb.Migrations {

  public partial class Update_1 : Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
      // Nullable because Audios rows that already exist get no value for the new column.
      migrationBuilder.AddColumn<string>(
          name: "UriTrack",
          table: "Audios",
          nullable: true);

      migrationBuilder.CreateTable(
          name: "SavedAudioTracks",
          columns: table => new {
            UriTrack = table.Column<string>(nullable: false),
            CreatedOn = table.Column<System.DateTime>(nullable: false),
            SaveState = table.Column<int>(nullable: false),
            Artist = table.Column<string>(nullable: false),
            Title = table.Column<string>(nullable: false),
            Duration = table.Column<string>(nullable: false),
            Icon = table.Column<byte[]>(nullable: false),
            AlreadyCachedBytes = table.Column<long>(nullable: false),
            ContentLength = table.Column<long>(nullable: false),
            СacheError = table.Column<string>(nullable: true)
          },
          constraints: table => {
            // UriTrack is the key here, so each track URI can be saved only once.
            table.PrimaryKey("PK_SavedAudioTracks", x => x.UriTrack);
          });

      // Index on the new Audios column, matching Context's HasIndex on UriTrack.
      migrationBuilder.CreateIndex(
          name: "IX_Audios_UriTrack",
          table: "Audios",
          column: "UriTrack");

      migrationBuilder.CreateIndex(
          name: "IX_SavedAudioTracks_Artist",
          table: "SavedAudioTracks",
          column: "Artist");

      migrationBuilder.CreateIndex(
          name: "IX_SavedAudioTracks_SaveState",
          table: "SavedAudioTracks",
          column: "SaveState");

      migrationBuilder.CreateIndex(
          name: "IX_SavedAudioTracks_Title",
          table: "SavedAudioTracks",
          column: "Title");
    }

    protected override void Down(MigrationBuilder migrationBuilder) {
      migrationBuilder.DropTable(
          name: "SavedAudioTracks");

      // The index goes before the column it covers.
      migrationBuilder.DropIndex(
          name: "IX_Audios_UriTrack",
          table: "Audios");

      migrationBuilder.DropColumn(
          name: "UriTrack",
          table: "Audios");
    }
  }

}
