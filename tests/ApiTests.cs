/*
 * Exercises the VkApi client against a test server. Each fact signs in a named user with
 * TestServer.SignIn, calls one group of Api methods and reads the JSON tokens that come back by
 * key, checking both values and order. Paging arguments are checked by comparing a slice with the
 * full list. The last fact covers failures: an unknown token raises Api.UserAuthFailedException,
 * and other error answers raise a plain Exception that carries the server's text.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using VkApi;
using Xunit;

namespace Tests
{
    public class ApiTests
    {
        /// <summary>
        /// Keeps the server's order, so asserts compare whole sequences and not just sets.
        /// </summary>
        static string[] Titles(JArray audios) => audios.Select(a => a["title"].ToString()).ToArray();

        [Fact]
        public void UserInfoRefreshAndUsers()
        {
            var api = TestServer.SignIn("anna");
            Assert.Equal("Anna", api.GetUserInfo(9)["profile"]["first_name"].ToString());
            // The refresh answer carries the same token the client already holds.
            Assert.Equal(api.Token, api.RefreshToken()["token"].ToString());
            Assert.Equal(new[] { "Boris", "Gleb" }, api.GetUsers("2,4").Select(u => u["first_name"].ToString()));
            // An empty id list returns only the signed-in user, and Single fails on any other
            // count.
            Assert.Equal("Anna", api.GetUsers("").Single()["first_name"].ToString());
        }

        [Fact]
        public void FriendsAndGroups()
        {
            var api = TestServer.SignIn("anna");
            Assert.Equal(new[] { "Boris", "Vera", "Gleb" }, api.GetFriends("1", "photo_100", 1000, 0).Select(f => f["first_name"].ToString()));
            // With count 1 and offset 1 only the second friend comes back, which for user 4 is
            // Vera.
            Assert.Equal(new[] { "Vera" }, api.GetFriends("4", "photo_100", 1, 1).Select(f => f["first_name"].ToString()));
            // GetAllFriends yields bare ids, not objects, so each item is turned into a string as
            // is.
            Assert.Equal(new[] { "2", "3", "4" }, api.GetAllFriends("1", "").Select(f => f.ToString()));
            Assert.Equal(new[] { "Jazz Club", "Rock Wall", "Lo-Fi Beats" }, api.GetGroups("1", 1).Select(g => g["name"].ToString()));
            // The photo field holds a full address, so only its ending is compared.
            Assert.EndsWith("/img/jazz.png", api.GetAllGroups("1", 1)[0]["photo_100"].ToString());
            Assert.Equal(new[] { "Rock Wall", "Lo-Fi Beats" }, api.GetGroups("3", 1).Select(g => g["name"].ToString()));
        }

        [Fact]
        public void WallAndComments()
        {
            var api = TestServer.SignIn("anna");
            var wall = api.GetWall("-10", 10);
            // The like counts are checked in the order the posts arrive, not sorted.
            Assert.Equal(new[] { 3, 25, 150, 8, 1200, 40 }, wall.Select(p => p["likes"]["count"].Value<int>()));
            // The fourth post is a repost, and its audio sits inside copy_history rather than in
            // its own attachments.
            Assert.Equal("Loud Fields", wall[3]["copy_history"][0]["attachments"][0]["audio"]["title"].ToString());
            Assert.Equal(130, wall[1]["attachments"][0]["photo"]["sizes"][1]["width"].Value<int>());
            // Asks for the comments on post 5 of owner -10.
            var comments = api.GetWallComments("-10", "5", 10, 0, true);
            Assert.Equal(new[] { 2, 0, 30, 11 }, comments.Select(c => c["likes"]["count"].Value<int>()));
            Assert.Equal("City Moth", comments[2]["attachments"][0]["audio"]["title"].ToString());
        }

        [Fact]
        public void AudioListsPageUpToTheTotal()
        {
            var api = TestServer.SignIn("anna");
            var all = api.GetAudio("1", "", false);
            Assert.Equal(12, all.Count);
            // Twelve distinct ids show that the paged fetch reached the total without repeating a
            // track.
            Assert.Equal(12, all.Select(a => a["id"].ToString()).Distinct().Count());
            // A count of 2 at offset 4 yields the fifth and sixth tracks of the full list.
            Assert.Equal(new[] { "Copper Wire", "Seven Gates" }, Titles(api.GetAudio("1", "", false, 2, 4)));
            // With the flag set, the same tracks may come in another order, so both sides are
            // sorted first.
            Assert.Equal(Titles(all).OrderBy(t => t), Titles(api.GetAudio("1", "", true)).OrderBy(t => t));
            Assert.Equal(new[] { "Night Tide", "Glass Rooms", "Garage Demo", "Late Set" }, Titles(api.GetAudio("1", "1", false)));
            var track = all[0];
            Assert.Contains("?", track["url"].ToString());
            Assert.EndsWith("/img/harbor.png", track["album"]["thumb"]["photo_135"].ToString());
        }

        [Fact]
        public void SearchMatchesArtistAndTitle()
        {
            var api = TestServer.SignIn("anna");
            // Night Tide and Low Water have no "harbor" in their titles, so they match through the
            // artist.
            Assert.Equal(new[] { "Night Tide", "Low Water", "Harbor Lights" }, Titles(api.AudioSearch("blue harbor", false, false)));
            // Only titles that contain Harbor are compared, so matches by artist alone do not
            // affect this assert.
            Assert.Equal(new[] { "Quiet Harbor", "Harbor Lights" }, Titles(api.AudioSearch("harbor", false, false)).Where(t => t.Contains("Harbor")).ToArray());
            Assert.Empty(api.AudioSearch("quiet", false, true));
            Assert.Equal(new[] { "Quiet Harbor" }, Titles(api.AudioSearch("quiet", true, false)));
            Assert.Equal(new[] { "Quiet Harbor", "Rain Letters" }, Titles(api.AudioSearch("t & c", false, false)));
        }

        [Fact]
        public void AddAndDeleteChangeTheCallersList()
        {
            var api = TestServer.SignIn("gleb");
            int id = api.AddAudio("1", "-10");
            Assert.Equal("Blue Corner", api.GetAudio("4", "", false)[0]["title"].ToString());
            // GetAudioById takes owner_id strings, so the new id is joined to owner 4.
            Assert.Equal("Blue Corner", api.GetAudioById(new[] { "4_" + id }).Single()["title"].ToString());
            // The delete reports 1, and the list then returns to its three earlier tracks.
            Assert.Equal(1, api.DeleteAudio(id.ToString(), "4"));
            Assert.Equal(new[] { "Garage Demo", "City Moth", "Harbor Lights" }, Titles(api.GetAudio("4", "", false)));
        }

        [Fact]
        public void PlaylistsRecommendationsAndCatalog()
        {
            var api = TestServer.SignIn("anna");
            Assert.Equal("Road trip", api.GetPlaylists("1").Single()["title"].ToString());
            Assert.Equal(new[] { "Midnight Tram", "Blue Corner" }, Titles(api.GetPlaylist("-10", "1")));
            Assert.Equal(new[] { "Glass Rooms", "Garage Demo" }, Titles(api.GetPlaylist("1", "1", 2, 1)));
            // With no arguments, all twelve recommendations come back.
            Assert.Equal(12, api.GetRecommendations().Count);
            Assert.Equal(new[] { "Loud Fields", "Broken Amp" }, Titles(api.GetRecommendations(2, 4)));
            Assert.Equal(new[] { "Popular now", "New releases" }, api.AudioGetCatalog(20).Select(b => b["title"].ToString()));
        }

        [Fact]
        public void ErrorAnswersThrow()
        {
            _ = TestServer.Address;
            var api = TestServer.SignIn("anna");
            Assert.Throws<Api.UserAuthFailedException>(() => new Api("unknown", api.Secret, TestServer.UserAgent).GetUsers(""));
            var wrongSecret = Assert.Throws<Exception>(() => new Api(api.Token, "wrong", TestServer.UserAgent).GetUsers(""));
            Assert.Contains("\"error_code\": 4", wrongSecret.Message);
            // Playlist 99 yields an answer without a 'response' key, and that key's name appears
            // in the message.
            var noResponse = Assert.Throws<Exception>(() => api.GetPlaylist("1", "99"));
            Assert.Contains("'response'", noResponse.Message);
        }
    }
}
