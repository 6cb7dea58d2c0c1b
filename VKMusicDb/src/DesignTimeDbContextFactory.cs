/*
 * Builds a Context for EF Core design-time tools such as migrations, pointing it at the same
 * Documents-folder SQLite file that Context configures itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System;
using System.IO;

namespace VKMusicDb {

  public class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<Context> {

    public Context CreateDbContext(string[] args) {
      string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "vkmusic.db");

      var optionsBuilder = new DbContextOptionsBuilder<Context>();

      optionsBuilder.UseSqlite($"Filename={path}");

      return new Context(optionsBuilder.Options);
    }
  }

}
