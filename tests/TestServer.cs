using System;
using System.Linq;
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
            app.StartAsync().Wait();
            string url = app.Urls.First();
            Environment.SetEnvironmentVariable("VK_HOST", url);
            return url;
        });

        public static string Address => address.Value;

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
