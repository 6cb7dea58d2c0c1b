using System;
using System.IO;
using System.Linq;
using Host;
using Xunit;

namespace Tests
{
    /// <summary>The app on the stand-in device, on a data folder of its own, against the test server; driven as a person would.</summary>
    public sealed class Phone : IDisposable
    {
        public readonly string DataDir;
        public readonly DeviceHost Host;

        public Phone(string dataDir = null, Action<string> prepare = null)
        {
            _ = TestServer.Address;
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "vkmusic-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            prepare?.Invoke(DataDir);
            Host = new DeviceHost(DataDir);
            Host.Launch();
        }

        /// <summary>A phone whose user has signed in and sees My audios.</summary>
        public static Phone SignedIn(string login = "anna")
        {
            var phone = new Phone();
            phone.Do("type editText_login " + login, "type editText_password " + login + "-pass", "click loginEnter");
            phone.See("swipeMyAudiosContainer");
            return phone;
        }

        public void Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                string output = Host.Do(command);
                Assert.False(output.StartsWith("error"), $"{command}: {output}\n{Host.Screen()}");
            }
        }

        public string Screen => Host.Screen();

        /// <summary>Waits until the screen or an event shows the text.</summary>
        public void See(string text, double seconds = 20) =>
            Assert.True(Host.Wait(text, seconds), $"not seen: {text}\n{Host.Screen()}\n{string.Join("\n", Host.Events)}");

        /// <summary>The shown rows of a list, one line each.</summary>
        public string[] Rows(string list) =>
            Screen.Split('\n').SkipWhile(l => !l.TrimStart().StartsWith(list + " ")).Skip(1).TakeWhile(l => l.TrimStart().StartsWith("row ")).Select(l => l.Trim()).ToArray();

        public void Dispose() => Host.Dispose();
    }
}
