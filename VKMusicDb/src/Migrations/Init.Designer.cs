using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace VKMusicDb.Migrations {

  [DbContext(typeof(Context))]
  [Migration("20190111160036_Init")]
  partial class Init {
    protected override void BuildTargetModel(ModelBuilder modelBuilder) {
      modelBuilder
                .HasAnnotation("ProductVersion", "2.2.0-rtm-35687");

      modelBuilder.Entity("VKMusicDb.Audio", b => {
        b.Property<string>("Id")
                    .ValueGeneratedOnAdd();

        b.Property<System.DateTime>("CreatedOn");

        b.Property<bool>("IsPlay");

        b.Property<bool>("IsView");

        b.Property<System.DateTime>("LastPlay");

        b.Property<int>("TotalPlayback");

        b.HasKey("Id");

        b.HasIndex("TotalPlayback");

        b.ToTable("Audios");
      });
#pragma warning restore 612, 618
    }
  }

}
