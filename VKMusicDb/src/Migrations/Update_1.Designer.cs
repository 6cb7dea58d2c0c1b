using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VKMusicDb.Migrations {

  [DbContext(typeof(Context))]
  [Migration("20190307103727_Update_1")]
  partial class Update_1 {
    protected override void BuildTargetModel(ModelBuilder modelBuilder) {
      modelBuilder
                .HasAnnotation("ProductVersion", "2.2.2-servicing-10034");

      modelBuilder.Entity("VKMusicDb.Audio", b => {
        b.Property<string>("Id")
                    .ValueGeneratedOnAdd();

        b.Property<System.DateTime>("CreatedOn");

        b.Property<bool>("IsPlay");

        b.Property<bool>("IsView");

        b.Property<System.DateTime>("LastPlay");

        b.Property<int>("TotalPlayback");

        b.Property<string>("UriTrack");

        b.HasKey("Id");

        b.HasIndex("TotalPlayback");

        b.HasIndex("UriTrack");

        b.ToTable("Audios");
      });

      modelBuilder.Entity("VKMusicDb.SavedAudioTrack", b => {
        b.Property<string>("UriTrack")
                    .ValueGeneratedOnAdd();

        b.Property<long>("AlreadyCachedBytes");

        b.Property<string>("Artist")
                    .IsRequired();

        b.Property<long>("ContentLength");

        b.Property<System.DateTime>("CreatedOn");

        b.Property<string>("Duration")
                    .IsRequired();

        b.Property<byte[]>("Icon")
                    .IsRequired();

        b.Property<int>("SaveState");

        b.Property<string>("Title")
                    .IsRequired();

        b.Property<string>("СacheError");

        b.HasKey("UriTrack");

        b.HasIndex("Artist");

        b.HasIndex("SaveState");

        b.HasIndex("Title");

        b.ToTable("SavedAudioTracks");
      });
#pragma warning restore 612, 618
    }
  }

}
