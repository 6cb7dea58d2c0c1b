using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Tests that point HOME (and so MyDocuments, where the database lives) at a folder of their own run one at a time.</summary>
    [CollectionDefinition("Home", DisableParallelization = true)]
    public class HomeCollection { }

    public static class Home
    {
        /// <summary>A fresh folder with a Documents folder, made HOME for this process.</summary>
        public static string Fresh()
        {
            string home = Path.Combine(Path.GetTempPath(), "vkmusic-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            return home;
        }
    }
}
