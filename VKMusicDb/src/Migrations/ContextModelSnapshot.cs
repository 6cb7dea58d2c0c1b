/*
 * Records the current Entity Framework Core model for Context as two tables: Audios, keyed by Id,
 * and SavedAudioTracks, keyed by UriTrack. The next migration that is added is computed as the
 * difference between this model and the entity classes, so this snapshot has to match the latest
 * migration's target model.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using VKMusicDb;

namespace VKMusicDb.Migrations
{
    [DbContext(typeof(Context))]
    class ContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasAnnotation("ProductVersion", "2.2.2-servicing-10034");

            modelBuilder.Entity("VKMusicDb.Audio", b =>
                {
                    // The string key is marked as generated on add, so EF expects a value to be
                    // produced when a row is inserted.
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

            // UriTrack is the key here, while Id is a separate required column with its own index.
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

                    // The name must match the entity's property exactly, because any other
                    // spelling would show up in the next migration as a column change.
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
