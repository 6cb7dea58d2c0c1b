using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using VKMusicDb;

namespace VKMusicDb.Migrations
{
    [DbContext(typeof(Context))]
    [Migration("20190308183537_Update_2")]
    public class Update_2 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Id",
                table: "SavedAudioTracks",
                nullable: false,
                defaultValue: "");

            migrationBuilder.CreateIndex(
                name: "IX_SavedAudioTracks_Id",
                table: "SavedAudioTracks",
                column: "Id");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_SavedAudioTracks_Id",
                table: "SavedAudioTracks");

            migrationBuilder.DropColumn(
                name: "Id",
                table: "SavedAudioTracks");
        }
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.2-servicing-10034");

            modelBuilder.Entity("VKMusicDb.Audio", b =>
                {
                    b.Property<string>("Id")
                        .ValueGeneratedOnAdd();

                    b.Property<DateTime>("CreatedOn");

                    b.Property<bool>("IsPlay");

                    b.Property<bool>("IsView");

                    b.Property<DateTime>("LastPlay");

                    b.Property<int>("TotalPlayback");

                    b.Property<string>("UriTrack");

                    b.HasKey("Id");

                    b.HasIndex("TotalPlayback");

                    b.HasIndex("UriTrack");

                    b.ToTable("Audios");
                });

            modelBuilder.Entity("VKMusicDb.SavedAudioTrack", b =>
                {
                    b.Property<string>("UriTrack")
                        .ValueGeneratedOnAdd();

                    b.Property<long>("AlreadyCachedBytes");

                    b.Property<string>("Artist")
                        .IsRequired();

                    b.Property<long>("ContentLength");

                    b.Property<DateTime>("CreatedOn");

                    b.Property<string>("Duration")
                        .IsRequired();

                    b.Property<byte[]>("Icon")
                        .IsRequired();

                    b.Property<string>("Id")
                        .IsRequired();

                    b.Property<int>("SaveState");

                    b.Property<string>("Title")
                        .IsRequired();

                    b.Property<string>("СacheError");

                    b.HasKey("UriTrack");

                    b.HasIndex("Artist");

                    b.HasIndex("Id");

                    b.HasIndex("SaveState");

                    b.HasIndex("Title");

                    b.ToTable("SavedAudioTracks");
                });
#pragma warning restore 612, 618
        }
    }
}
