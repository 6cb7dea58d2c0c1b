/*
 * Drives the app through Phone. Do sends text commands such as type, click, scroll, drawer and
 * nav, See waits for text in the rendered Screen, and Rows lists the rows of one list. Each test
 * opens a Phone, either fresh or through Phone.SignedIn, and disposes it at the end. Passing an
 * earlier DataDir to a new Phone starts the app again on the same files, which lets tests check
 * saved sign-ins, prefs and database rows. Query reads the app's SQLite database directly. The
 * Home collection makes xUnit run these tests one after another, which matters because they read
 * the static Android.App.Device.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests
{
    /// <summary>The app's jobs, each done on the stand-in device as a person would.</summary>
    [Collection("Home")]
    public class AppTests
    {
        /// <summary>
        /// Opens Documents/vkmusic.db under the phone's data folder and returns the first column of
        /// the first row. SQLite gives COUNT as a long, so callers compare with 3L, and
        /// group_concat as text.
        /// </summary>
        static object Query(Phone phone, string sql)
        {
            using var db = new SqliteConnection($"Filename={Path.Combine(phone.DataDir, "Documents", "vkmusic.db")}");
            db.Open();
            var command = db.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        [Fact]
        public void SignInIsSavedForLaterStarts()
        {
            string data;
            using (var phone = new Phone())
            {
                // A wrong password shows the server's error in a toast and leaves the login form
                // in place.
                phone.Do("type editText_login anna", "type editText_password nope", "click loginEnter");
                phone.See("toast: invalid_client");
                phone.Do("type editText_password anna-pass", "click loginEnter");
                phone.See("tv_title=\"Night Tide\"");
                // The folder is kept past dispose so that a second start can reuse it.
                data = phone.DataDir;
            }
            // The second start goes straight to MainActivity with no login, which shows that the
            // sign-in was stored.
            using var again = new Phone(data);
            again.See("tv_title=\"Night Tide\"");
            Assert.StartsWith("== MainActivity", again.Screen);
        }

        [Theory]
        [InlineData("boris", "12345", "Blue Corner")]
        [InlineData("vera", "54321", "Broken Amp")]
        public void TwoFactorCodeStep(string login, string code, string firstTrack)
        {
            using var phone = new Phone();
            // The keyboard's action on the password field submits the form just as the button
            // does.
            phone.Do($"type editText_login {login}", $"type editText_password {login}-pass", "ime editText_password");
            phone.See("editText_authcheck EditText");
            // The code step replaces the password field instead of adding to it.
            Assert.DoesNotContain("editText_password", phone.Screen);
            // A wrong code shows a refusal toast and keeps the code field, so the right code can
            // be typed next.
            phone.Do("type editText_authcheck 000", "click loginEnter");
            phone.See("toast: Отказано в доступе");
            phone.Do($"type editText_authcheck {code}", "click loginEnter");
            phone.See($"tv_title=\"{firstTrack}\"");
        }

        [Fact]
        public void StartMigratesTheDatabaseAndAsksForALogin()
        {
            using var phone = new Phone();
            phone.See("== LoginActivity");
            // Both activities are created, with MainActivity first, even though LoginActivity is
            // the one shown.
            Assert.Equal(new[] { "MainActivity", "LoginActivity" }, Android.App.Device.Activities.Select(a => a.GetType().Name));
            // Three applied migrations are recorded before anyone signs in.
            Assert.Equal(3L, Query(phone, "SELECT COUNT(*) FROM __EFMigrationsHistory"));
            phone.Do("type editText_login anna", "type editText_password anna-pass", "click loginEnter");
            phone.See("== MainActivity");
            phone.Do("drawer");
            phone.See("[x] MyAudios");
            phone.See("appVersion TextView \"v1.0\"");
        }

        [Fact]
        public void MyAudiosArePagedRefreshedAndPlayed()
        {
            using var phone = Phone.SignedIn();
            phone.See("rows 0-9 of 12");
            // Rows in My audios carry no open_more button.
            Assert.DoesNotContain("open_more", phone.Screen);
            // Scrolling to the last index brings up row 11 with its 48x48 image.
            phone.Do("scroll rvMyAudios 11");
            phone.See("row 11: iv_extra=bitmap 48x48 tv_title=\"Tape Hiss\"");
            phone.Do("refresh swipeMyAudiosContainer");
            phone.See("rows 0-9 of 12");
            // After the pull-to-refresh ends, the list keeps its count and the refreshing mark is
            // gone.
            Assert.DoesNotContain("refreshing", phone.Screen);
            phone.Do("row rvMyAudios 1");
            phone.See("player_title TextView \"Blue Harbor - Low Water\"");
            // Tapping a row starts playback, and the notification names the track.
            phone.See("notification 404: Low Water");
        }

        [Fact]
        public void GroupOpensItsAudioScreen()
        {
            using var phone = Phone.SignedIn();
            phone.Do("drawer", "nav Groups");
            // The groups screen is ready once Lo-Fi Beats is listed.
            phone.See("name=\"Lo-Fi Beats\"");
            Assert.Contains("toolbar Toolbar \"Группы\"", phone.Screen);
            phone.Do("row rvView 1");
            phone.See("toolbar Toolbar \"Rock Wall\"");
            phone.See("tv_title=\"Feedback Song\"");
        }

        [Fact]
        public void FriendOpensTheirAudioScreen()
        {
            using var phone = Phone.SignedIn();
            phone.Do("drawer", "nav Friends");
            phone.See("name=\"Gleb Orlov\"");
            Assert.Contains("name=\"Vera Smirnova\"", phone.Screen);
            phone.Do("row rvView 2");
            phone.See("toolbar Toolbar \"Gleb Orlov\"");
            phone.See("tv_title=\"Garage Demo\"");
            phone.Do("back");
            phone.See("toolbar Toolbar \"Друзья\"");
        }

        /// <summary>
        /// Takes the text between tv_title=" and the next quote in each row. A row without tv_title
        /// makes the index throw.
        /// </summary>
        static string[] Titles(Phone phone, string list) =>
            phone.Rows(list).Select(r => r.Split("tv_title=\"")[1].Split('"')[0]).ToArray();

        [Fact]
        public void OwnerAudioFromPostsCommentsAndAlbums()
        {
            using var phone = Phone.SignedIn();
            phone.Do("drawer", "nav Groups");
            phone.See("name=\"Jazz Club\"");
            phone.Do("row rvView 0");
            // The group screen first lists audio from the wall posts: six rows.
            phone.See("rows 0-5 of 6");
            phone.Do("seek seekBarMinLikes 30");
            // A minimum of 30 likes leaves two rows.
            phone.See("rows 0-1 of 2");
            Assert.Equal(new[] { "Midnight Tram", "Glass Rooms" }, Titles(phone, "listViewAudio"));
            phone.Do("select spinMaxMultiplier 1");
            phone.See("rows 0-0 of 1");
            Assert.Equal(new[] { "Glass Rooms" }, Titles(phone, "listViewAudio"));
            // A filter that no post passes ends the load: no spinner, no loading bar.
            phone.Do("select spinMaxMultiplier 2");
            // "rows 0--1 of 0" is how Screen writes an empty list, nested here under its refresh
            // container.
            phone.See("swipeContainer SwipeRefreshLayout\n      listViewAudio RecyclerView rows 0--1 of 0");
            Assert.DoesNotContain("loadingProgressBar", phone.Screen);
            phone.Do("select spinMaxMultiplier 0");
            phone.See("rows 0-1 of 2");

            phone.Do("option typeLoadComments");
            phone.See("rows 0-3 of 4");
            Assert.Equal(new[] { "Harbor Lights", "Copper Wire", "City Moth", "Northbound" }, Titles(phone, "listViewAudio"));
            // Switching to comments resets the likes bar to 0 of 100.
            Assert.Contains("seekBarMinLikes SeekBar 0/100", phone.Screen);
            phone.Do("seek seekBarMinLikes 10");
            // The comment likes are 2, 0, 30 and 11, so a minimum of 10 keeps City Moth (30) and
            // Northbound (11).
            phone.See("rows 0-1 of 2");
            Assert.Equal(new[] { "City Moth", "Northbound" }, Titles(phone, "listViewAudio"));

            phone.Do("option typeLoadAlbums");
            phone.See("tv_title=\"Smoke Rings\"");
            // With albums as the source, the type-load filter panel is no longer shown.
            Assert.DoesNotContain("LayoutTypeLoad", phone.Screen);
            Assert.Contains("action_play_mode ActionMenuItemView [Порядок] icon ic_repeat", phone.Screen);
            phone.Do("option action_play_mode");
            // The play mode button toggles from the repeat icon to the shuffle icon.
            phone.See("icon ic_shuffle");
            phone.See("rows 0-3 of 4");
            phone.Do("refresh swipeContainer");
            phone.See("rows 0-3 of 4");
            // After the refresh the albums list shows the order asserted here.
            Assert.Equal(new[] { "Blue Corner", "Late Set", "Smoke Rings", "Midnight Tram" }, Titles(phone, "listViewAudio"));
            // The player bar that the first play shows has no options: the menu stays as it is.
            phone.Do("row listViewAudio 0");
            phone.See("player_title TextView");
            Assert.Contains("typeLoadWay ActionMenuItemView [Источник] icon ic_albums_24", phone.Screen);
            Assert.Contains("action_play_mode ActionMenuItemView [Порядок] icon ic_shuffle", phone.Screen);
        }

        [Fact]
        public void SearchListsMatchingTracks()
        {
            using var phone = Phone.SignedIn();
            phone.Do("drawer", "nav SearchAudio", "search harbor");
            phone.See("rows 0-3 of 4");
            // Night Tide and Low Water match "harbor" through their artist, as in the client's own
            // search.
            Assert.Equal(new[] { "Night Tide", "Low Water", "Quiet Harbor", "Harbor Lights" }, Titles(phone, "rvSearch"));
        }

        [Fact]
        public void RecommendationsArePlayed()
        {
            using var phone = Phone.SignedIn();
            phone.Do("drawer", "nav Recomendation");
            phone.See("rows 0-9 of 12");
            phone.Do("row rvRecomendations 2");
            phone.See("player_title TextView \"Ella Stone - Smoke Rings\"");
            // The player shows a length of 4000.
            phone.See("/4000");
            // The pause lets playback time build up on the first track before the switch.
            Thread.Sleep(300);
            // The time played goes to the track that was playing.
            phone.Do("row rvRecomendations 3");
            phone.See("player_title TextView \"Ella Stone - Midnight Tram\"");
            // Only one stored track, -10_3, has playback time, and the new track has none yet.
            Assert.Equal("-10_3", Query(phone, "SELECT group_concat(Id) FROM Audios WHERE TotalPlayback > 0"));
        }

        [Fact]
        public void SavedAudiosDownloadPlayReorderAndRemove()
        {
            using var phone = Phone.SignedIn();
            phone.Do("drawer", "nav Recomendation");
            phone.See("rows 0-9 of 12");
            // Saves made inside this block are still in progress. The checks after the block see
            // them finished.
            using (TestServer.HoldTracks())
            {
                phone.Do("click open_more in row rvRecomendations 1", "popup miPopupSave");
                // The row shows the downloaded mark as soon as its save starts.
                phone.See("account_downloaded");
                phone.Do("click open_more in row rvRecomendations 2", "popup miPopupSave");
                phone.Do("click open_more in row rvRecomendations 1");
                // A row whose save is under way offers its save item disabled, so it cannot be
                // saved twice.
                phone.See("miPopupSave (disabled)");
                phone.Do("back", "drawer", "nav DownloadedAudios");
                // Both saves are listed while they are still in progress.
                phone.See("rows 0-1 of 2");
                // Left during the downloads and opened again, it lists them once they end.
                phone.Do("back", "drawer", "nav DownloadedAudios");
            }
            phone.See("rows 0-1 of 2");
            // Saved rows are ordered by artist and title; the progress bars go once the downloads end.
            phone.Do("refresh swipeContainer");
            phone.See("song_name=\"Smoke Rings\" singer_name=\"Ella Stone\" song_length=\"0:04\" buttonMore");
            phone.See("song_name=\"Late Set\" singer_name=\"Sam Reed Trio\" song_length=\"0:02\" buttonMore");
            // Smoke Rings comes first because Ella Stone sorts before Sam Reed Trio.
            Assert.Contains("Smoke Rings", phone.Rows("playAudioList")[0]);
            // Each finished save leaves one .exo file under files/SavedAudio.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(phone.DataDir, "files", "SavedAudio"), "*.exo").Length);

            phone.Do("option itemPlayModeShuffle");
            // The icon changes while the list keeps its two rows.
            phone.See("itemPlayModeShuffle ActionMenuItemView [Порядок] icon ic_my_library_music_black_24dp");
            phone.See("rows 0-1 of 2");

            phone.Do("click buttonMore in row playAudioList 0", "popup itemSaveToMemory");
            phone.See("toast: Сохранено: ");
            // Writing to memory puts one "artist - title" .wav file in sdcard/Music.
            Assert.Single(Directory.GetFiles(Path.Combine(phone.DataDir, "sdcard", "Music"), "* - *.wav"));

            // Removing the track that plays goes on with the one after it.
            phone.Do("row playAudioList 0");
            // When a saved track plays, the player's save button shows the remove icon.
            phone.See("player_save ImageButton ic_remove_circle_outline_blue_48dp");
            // Names are read from the rows and not hard-coded, so the check holds whatever order
            // the list is in.
            string first = phone.Rows("playAudioList")[0].Split("song_name=\"")[1].Split('"')[0];
            string second = phone.Rows("playAudioList")[1].Split("song_name=\"")[1].Split('"')[0];
            phone.See($"notification 404: {first}");
            phone.Do("click buttonMore in row playAudioList 0", "popup itemRemove");
            phone.See("rows 0-0 of 1");
            phone.See($"notification 404: {second}");
            // Removing the track also deletes its saved file, leaving one.
            Assert.Single(Directory.GetFiles(Path.Combine(phone.DataDir, "files", "SavedAudio"), "*.exo"));
        }

        [Fact]
        public void SettingsSignOutAndInAsAnother()
        {
            using var phone = Phone.SignedIn();
            phone.Do("drawer", "nav Groups");
            // Anna's groups and friends are loaded first, so the check after the new login would
            // catch any stale list.
            phone.See("name=\"Lo-Fi Beats\"");
            phone.Do("drawer", "nav Friends");
            phone.See("name=\"Gleb Orlov\"");
            phone.Do("drawer", "nav Settings");
            phone.See("toolbar Toolbar \"Настройки\"");
            phone.Do("click buttonLogout");
            phone.See("== LoginActivity");
            phone.Do("type editText_login gleb", "type editText_password gleb-pass", "click loginEnter");
            phone.See("tv_title=\"Garage Demo\"");
            Assert.Contains("toolbar Toolbar \"Мои аудиозаписи\"", phone.Screen);
            // Every screen after the new login is that user's.
            phone.Do("drawer", "nav Groups");
            phone.See("name=\"Lo-Fi Beats\"");
            // Gleb's groups screen has a single row, so none of Anna's groups remain.
            Assert.Single(phone.Rows("rvView"));
        }

        [Fact]
        public void PlayerBarControlsPlayback()
        {
            using var phone = Phone.SignedIn();
            phone.See("rows 0-9 of 12");
            // No player bar is shown until a track is picked.
            Assert.DoesNotContain("player_title", phone.Screen);
            phone.Do("row rvMyAudios 2");
            phone.See("player_title TextView \"Paper Kites Club - Glass Rooms\"");
            phone.See("/5000");
            phone.See("player_play ImageButton ic_pause");
            // Each tap on play toggles between the pause and play icons.
            phone.Do("click player_play");
            phone.See("player_play ImageButton ic_play");
            phone.Do("click player_play");
            phone.See("player_play ImageButton ic_pause");
            phone.Do("click player_next");
            phone.See("player_title TextView \"Morning Static - First Light\"");
            phone.Do("click player_prev");
            phone.See("player_title TextView \"Paper Kites Club - Glass Rooms\"");
            // Seeking close to the 5000 length lets the track end soon.
            phone.Do("seek player_progress 4500");
            // The next track starts when this one ends.
            phone.See("player_title TextView \"Morning Static - First Light\"", 10);
            phone.Do("click player_save");
            // Saving from the player marks that track's row in the list as downloaded.
            phone.See("tv_title=\"First Light\" tv_artist=\"Morning Static\" tv_duration=\"0:05\" tv_likes=\"\" track_state account_downloaded");
            phone.Do("click player_close");
            // Closing the player leaves its container empty, followed directly by the navigation
            // view.
            phone.See("playerFragment FrameLayout\n  nav_view");
        }

        [Fact]
        public void PlaybackServiceFollowsFocusNoiseNotificationAndMediaKeys()
        {
            using var phone = Phone.SignedIn();
            // A media key before any track has been picked has nothing to play.
            phone.Do("media play", "drawer", "nav Recomendation");
            phone.See("rows 0-9 of 12");
            // The media key before any pick must not record a crash in the host's events.
            Assert.DoesNotContain(phone.Host.Events, e => e.StartsWith("crash"));
            phone.Do("row rvRecomendations 3");
            phone.See("notification 404: Midnight Tram");
            phone.See("player_play ImageButton ic_pause");
            // Once the player knows the track's length, the track is in the temporary cache.
            phone.See("/2000");
            // Exactly one .exo file sits in cache/Tmp.
            Assert.Single(Directory.GetFiles(Path.Combine(phone.DataDir, "cache", "Tmp"), "*.exo"));
            phone.Do("focus duck");
            // A duck followed by a gain leaves playback running.
            phone.Do("focus gain");
            Assert.Contains("ic_pause", phone.Screen);
            phone.Do("focus loss");
            phone.See("player_play ImageButton ic_play");
            phone.Do("notify playpause");
            phone.See("player_play ImageButton ic_pause");
            phone.Do("noisy");
            // The noisy event pauses playback like a focus loss, and a media key resumes it.
            phone.See("player_play ImageButton ic_play");
            phone.Do("media playpause");
            phone.See("player_play ImageButton ic_pause");
            phone.Do("notify next");
            phone.See("notification 404: Loud Fields");
            phone.Do("media previous");
            phone.See("notification 404: Midnight Tram");
            phone.Do("notify previous");
            phone.See("notification 404: Smoke Rings");
            phone.Do("notify stop");
            phone.See("player_play ImageButton ic_play");
            // A stop from the notification pauses playback and removes the notification.
            Assert.DoesNotContain("notification 404", phone.Screen);
            // One tap after the stop plays the track again, to its end and on to the next.
            phone.Do("click player_play");
            phone.See("notification 404: Midnight Tram", 10);
        }

        [Fact]
        public void TrackMenuAddsSavesAndWritesToMemory()
        {
            using var phone = Phone.SignedIn("dina");
            phone.Do("drawer", "nav Recomendation");
            // Dina's recommendations hold three tracks, one for each menu action tested below.
            phone.See("rows 0-2 of 3");
            phone.Do("click open_more in row rvRecomendations 0");
            phone.See("popup: miPopupAdd \"Добавить к себе\"; miPopupSave \"Сохранить\"; miPopupSaveMemory \"Сохранить в память\";");
            phone.Do("popup miPopupAdd");
            phone.See("toast: Добавлено");
            phone.Do("click open_more in row rvRecomendations 1", "popup miPopupSaveMemory");
            phone.See("toast: Сохранено: ");
            // The file is named "Sam Reed Trio - Late Set.wav" in sdcard/Music.
            Assert.True(File.Exists(Path.Combine(phone.DataDir, "sdcard", "Music", "Sam Reed Trio - Late Set.wav")));
            phone.Do("click open_more in row rvRecomendations 2", "popup miPopupSave");
            phone.Do("drawer", "nav DownloadedAudios");
            phone.See("song_name=\"Glass Rooms\"");
            // My audios loads afresh: the added track first, each track once.
            phone.Do("drawer", "nav MyAudios");
            phone.See("rows 0-1 of 2");
            Assert.Equal(new[] { "Blue Corner", "City Moth" }, Titles(phone, "rvMyAudios"));
        }

        [Theory]
        [InlineData("positive")]
        [InlineData("negative")]
        public void RatingIsAskedThreeDaysAfterInstallUntilAnswered(string answer)
        {
            string data;
            using (var phone = Phone.SignedIn())
            {
                Assert.DoesNotContain("dialog:", phone.Screen);
                data = phone.DataDir;
            }
            // Writes an install time four days back, in Unix milliseconds, into the data folder's
            // install_time file.
            File.WriteAllText(Path.Combine(data, "install_time"), DateTimeOffset.UtcNow.AddDays(-4).ToUnixTimeMilliseconds().ToString());
            using (var phone = new Phone(data))
            {
                // Four days is past the three-day mark, so the next start shows the rating dialog.
                phone.See("dialog: Вам нравится приложение? Оцените его. [positive: Оценить] [negative: Отмена]");
                phone.Do("dialog " + answer);
                if (answer == "positive")
                    phone.See("intent to another app: android.intent.action.VIEW market://details?id=vkmusic.vkmusic");
            }
            using (var phone = new Phone(data))
            {
                phone.See("tv_title=\"Night Tide\"");
                // After either answer, later starts show no dialog.
                Assert.DoesNotContain("dialog:", phone.Screen);
            }
        }

        [Fact]
        public void AdBannerStaysHiddenWhenNoAdLoads()
        {
            using var phone = Phone.SignedIn();
            // The banner view exists in the activity, yet Screen leaves it out.
            Assert.NotNull(Android.App.Device.Top.FindViewById(vkmusic.Resource.Id.AddView));
            Assert.DoesNotContain("AddView", phone.Screen);
        }

        [Fact]
        public void RefusedSignInOpensTheLoginScreen()
        {
            string data;
            using (var phone = Phone.SignedIn())
                data = phone.DataDir;
            // The data folder holds one prefs file, and Single fails if there are more.
            string prefs = Directory.GetFiles(Path.Combine(data, "shared_prefs")).Single();
            // Replaces the stored token, which the pattern takes as word characters, with
            // "revoked".
            File.WriteAllText(prefs, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(prefs), "<string name=\"access_token\">\\w+</string>", "<string name=\"access_token\">revoked</string>"));
            using var again = new Phone(data);
            // The refused token sends the app to the login screen instead of the main one.
            again.See("== LoginActivity");
            again.Do("type editText_login anna", "type editText_password anna-pass", "click loginEnter");
            again.See("tv_title=\"Night Tide\"");
            // A fresh sign-in overwrites the revoked token in prefs.
            Assert.DoesNotContain("revoked", File.ReadAllText(prefs));
        }
    }
}
