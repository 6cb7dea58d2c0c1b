using System;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using VkApi;

namespace Tests
{
    /// <summary>The server stand-in, started once for the test run on a free loopback port, with VK_HOST pointing at it.</summary>
    public static class TestServer
    {
        static readonly Lazy<string> address = new Lazy<string>(() =>
        {
            var app = VkServer.Server.Create(new[] { "--urls", "http://127.0.0.1:0" });
            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/audio"))
                    await System.Threading.Tasks.Task.Run(() => tracksFree.Wait(TimeSpan.FromSeconds(20)));
                await next();
            });
            app.StartAsync().Wait();
            string url = app.Urls.First();
            Environment.SetEnvironmentVariable("VK_HOST", url);
            return url;
        });

        public static string Address => address.Value;

        static readonly ManualResetEventSlim tracksFree = new ManualResetEventSlim(true);

        /// <summary>Holds the answers for track files until the result is disposed, so that downloads take a while.</summary>
        public static IDisposable HoldTracks()
        {
            tracksFree.Reset();
            return new Release();
        }

        sealed class Release : IDisposable
        {
            public void Dispose() => tracksFree.Set();
        }

        public static readonly UserAgent UserAgent = new UserAgent("9", "28", "arm64-v8a", "Test", "Device", "en");

        /// <summary>Signs in through Oauth and returns an Api for that user.</summary>
        public static Api SignIn(string login)
        {
            _ = Address;
            var token = new Oauth(UserAgent).GetToken(login, login + "-pass");
            return new Api(token.access_token, token.secret, UserAgent);
        }
    }
}
