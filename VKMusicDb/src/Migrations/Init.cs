/*
 * First migration: Up creates the Audios table with a string primary key and an index on
 * TotalPlayback, and Down drops the table, which also removes that index.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace VKMusicDb.Migrations {

  public partial class Init : Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
      // No UriTrack column yet; Update_1 adds it.
      migrationBuilder.CreateTable(
          name: "Audios",
          columns: table => new {
            Id = table.Column<string>(nullable: false),
            IsPlay = table.Column<bool>(nullable: false),
            IsView = table.Column<bool>(nullable: false),
            CreatedOn = table.Column<System.DateTime>(nullable: false),
            TotalPlayback = table.Column<int>(nullable: false),
            LastPlay = table.Column<System.DateTime>(nullable: false)
          },
          constraints: table => {
            // PK_Audios makes Id unique and non-null.
            table.PrimaryKey("PK_Audios", x => x.Id);
          });

      migrationBuilder.CreateIndex(
          name: "IX_Audios_TotalPlayback",
          table: "Audios",
          column: "TotalPlayback");
    }

    /// <summary>
    /// Dropping the table discards every stored row.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
      migrationBuilder.DropTable(
          name: "Audios");
    }
  }

}
