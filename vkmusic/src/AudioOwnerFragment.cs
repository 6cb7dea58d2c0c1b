/*
 * Loads audio tracks for one owner into a scrolling list and plays the row the user taps. Tracks
 * come from wall posts, reposts and comments, or from the owner's audio list. A background task
 * runs GetAudios or GetAlbumsAudios, which call the API page by page and turn each track into an
 * AudioItem. Each track is looked up in, or added to, the local Audios table, and batches are
 * posted to the UI thread, which appends them to the shared list and notifies the adapter.
 * RefreshList cancels any running load, waits for it to end, resets the offsets and starts over.
 * The option menu, the like seek bar and the multiplier spinner change objectMode or minLikes and
 * then call RefreshList.
 */
namespace vkmusic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Android.App;
    using Android.Content;
    using Android.Graphics;
    using Android.Graphics.Drawables;
    using Android.OS;
    using Android.Support.Design.Widget;
    using Android.Support.V4.Content;
    using Android.Support.V4.Widget;
    using Android.Support.V7.View.Menu;
    using Android.Support.V7.Widget;
    using Android.Views;
    using Android.Widget;

    using static vkmusic.MusicRepository;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Square.OkHttp3;

    using VKMusicDb;
    using VkApi;

    using Uri = Android.Net.Uri;

    /// <summary>
    /// Fragment for one owner's track list. The owner id, title and credentials come from the
    /// bundle built by newInstance or from saved state, and several fields here are written by the
    /// background load task as well as by the UI thread.
    /// </summary>
    public class AudioOwnerFragment : vkmusic.Fragments.Audios.ListAudioFragment
    {
        /// <summary>
        /// Wraps the same List instance as the list field, so every change to list must be followed
        /// by a matching Notify call on the UI thread, or the RecyclerView and the data fall out of
        /// step.
        /// </summary>
        private AudioOwnerFragment.ArrayAdapter listAdapter;

        /// <summary>
        /// Read by the scroll listener, which compares ItemCount with the last visible position to
        /// decide when to load the next page.
        /// </summary>
        private LinearLayoutManager layoutManager;
        /// <summary>
        /// Id of the navigation drawer item that OnResume marks as checked; it is saved and
        /// restored under the key "owner_resource".
        /// </summary>
        private int owner_nav_id;
        private String title;
        /// <summary>
        /// Owner whose wall, comments or audio list is requested; it is passed to every API call in
        /// this class.
        /// </summary>
        private string ownerId;
        /// <summary>
        /// Position of the last row started by LoadAudio; it is written to saved state and reset to
        /// 0 by RefreshList.
        /// </summary>
        private int playPosition;
        /// <summary>
        /// Next API offset. GetAudios adds one per wall post it has consumed, whether used, skipped
        /// or failed; GetAlbumsAudios adds the number of tracks it built. RefreshList sets it back
        /// to 0.
        /// </summary>
        private int offset;
        /// <summary>
        /// Offset inside the comments of the post at offset. If a load stops in the middle of a
        /// post's comments, offset still points at that post, so the next load asks for the same
        /// post and continues its comments from here.
        /// </summary>
        private int offsetComment;
        /// <summary>
        /// Background load task. A new load starts from the scroll listener only when this is null
        /// or completed, which keeps two loads from moving offset at the same time.
        /// </summary>
        private Task taskGetAudios;
        /// <summary>
        /// Rows shown in the RecyclerView. The shown code only appends to it or clears it inside
        /// UI-thread callbacks, or on the UI thread where RefreshList is called.
        /// </summary>
        private List<AudioOwnerFragment.AudioItem> list = new List<AudioOwnerFragment.AudioItem>();
        private TextView tvMinLikes;
        private SeekBar sbMinLikes;
        private Spinner spinnerMaxMultiplier;
        /// <summary>
        /// Like threshold: seek bar progress times the spinner multiplier, which is 1, 10, 100 or
        /// 1000 for positions 0 to 3. For example, progress 5 at position 2 gives 500, and posts or
        /// comments with fewer likes are skipped.
        /// </summary>
        private int minLikes;
        /// <summary>
        /// Menu id of the last chosen load mode. Choosing it again does nothing, and its icon is
        /// reused on the toolbar when the play-mode item is pressed.
        /// </summary>
        private int lastMenuItemSelected;
        /// <summary>
        /// Starts at 0, so a selection event for position 0 is ignored until the user picks another
        /// multiplier.
        /// </summary>
        private int spinnerMaxMultiplierLastPosition;
        private LayoutInflater inflater;
        /// <summary>
        /// Kept from OnCreateOptionsMenu, because OnOptionsItemSelected needs to find the play-mode
        /// item and the icon of the last mode item.
        /// </summary>
        private IMenu optionMenu;

        /// <summary>
        /// Selects what GetAudios reads. Posts reads post and repost attachments, Comments reads
        /// only comments, and WallAndComments reads both. Albums makes every load call
        /// GetAlbumsAudios instead.
        /// </summary>
        private enum ObjectMode
        {
            Unknown = 0,
            Posts = 1,
            Comments = 2,
            WallAndComments = 3,
            Albums = 4
        }

        /// <summary>
        /// Wall posts are the starting mode until the option menu picks another.
        /// </summary>
        private ObjectMode objectMode = ObjectMode.Posts;

        /// <summary>
        /// Appends an AudioItem to newData for each audio attachment of obj. parentObj only
        /// supplies the like count, so an audio inside a repost shows the likes of the post that
        /// reposted it. A photo attachment sets the icon only for audio attachments that come after
        /// it in the same array. Each track is matched in Audios by IdFull: a known row gives
        /// IsView and IsPlay, and an unknown track is inserted at once. On cancellation it returns
        /// early, and items already added stay in newData.
        /// </summary>
        private void GetAudio(List<AudioItem> newData, JObject parentObj, JObject obj)
        {
            // Each call opens its own database context, so lookups and inserts here do not share
            // tracked entities with other calls.
            VKMusicDb.Context context = new VKMusicDb.Context();
            if (obj.ContainsKey("attachments"))
            {
                JArray jsonArray = (JArray)obj["attachments"];
                // Empty until a photo attachment is seen, and audio items built while it is empty
                // keep the UriIcon they were created with.
                string uriIconAttach = "";
                foreach (JObject item in jsonArray)
                {
                    // Checks the cancelTokenSource field rather than a token, so it sees the
                    // source that is current when it runs.
                    if (cancelTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    string typeAttach = item["type"].ToString();
                    if (typeAttach.CompareTo("audio") == 0)
                    {
                        JObject audio = (JObject)item["audio"];

                        Uri uriTrack = Uri.Parse(audio["url"].ToString());
                        // The query part of the track URL is removed before it is stored, so two
                        // links that differ only in their query map to the same UriTrack.
                        uriTrack = uriTrack.BuildUpon().ClearQuery().Build();

                        var newItem = new AudioItem();
                        // Without a likes object on the parent, Likes stays null and the row shows
                        // no count.
                        if (parentObj.ContainsKey("likes"))
                        {
                            newItem.Likes = parentObj["likes"]["count"].ToString();
                        }
                        newItem.Artist = audio["artist"].ToString();
                        newItem.Title = audio["title"].ToString();
                        newItem.UriTrack = uriTrack.ToString();
                        newItem.Duration = audio["duration"].ToString();
                        newItem.OwnerId = audio["owner_id"].ToString();
                        newItem.Id = audio["id"].ToString();
                        newItem.WallId = obj["id"].ToString();
                        // Key used in both database tables. For example, owner "-5" and id "7"
                        // give "-5_7".
                        newItem.IdFull = newItem.OwnerId + '_' + newItem.Id;
                        if (uriIconAttach.Length != 0)
                        {
                            newItem.UriIcon = uriIconAttach;
                        }

                        // A track already in the table counts as seen (IsView), so the bind
                        // callback hides its play badge unless the stored row is marked as
                        // playing.
                        var ourItem = context.Audios.Where(x => x.Id == newItem.IdFull).FirstOrDefault();
                        if (ourItem != null)
                        {
                            newItem.IsView = true;
                            newItem.IsPlay = ourItem.IsPlay;
                        }
                        else
                        {
                            // A new track is recorded with no playback and saved right away, so
                            // later lookups in this load, and LoadAudio, find the row.
                            ourItem = new Audio { Id = newItem.IdFull, UriTrack = newItem.UriTrack, IsPlay = false, TotalPlayback = 0 };
                            context.Audios.Add(ourItem);
                            context.SaveChanges();
                        }

                        // IsSaved only reflects whether a row with the same IdFull exists in
                        // SavedAudioTracks.
                        var saved = context.SavedAudioTracks.Where(x => x.Id == newItem.IdFull).FirstOrDefault();
                        if (saved != null)
                        {
                            newItem.IsSaved = true;
                        }

                        newData.Add(newItem);
                    }
                    else if (typeAttach.CompareTo("photo") == 0)
                    {
                        JObject jsonPhoto = (JObject)item["photo"];
                        // Takes the first size whose width is exactly 130. If there is none,
                        // uriIconAttach keeps its earlier value, which may be empty or come from
                        // an earlier photo.
                        foreach (var size in jsonPhoto["sizes"])
                        {
                            var width = size["width"].Value<int>();
                            if (width == 130)
                            {
                                uriIconAttach = size["url"].ToString();
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Background loader for the wall modes. It asks for pages of 10 posts starting at offset
        /// and keeps going until 40 items have been delivered, the wall ends, 60 seconds have
        /// passed since the call began, or the load is cancelled. Items gather in newData. The
        /// finally block hands each page's items to the UI thread, and it runs on break and on
        /// return inside the try too. With refresh set, the swipe spinner is stopped once items
        /// arrive or the load ends.
        /// </summary>
        private void GetAudios(CancellationToken cancellationToken, bool refresh)
        {
            // Target only: the check runs after whole posts, so a post with several audios can
            // push the total past it. For example, 38 delivered plus a post with 3 tracks stops at
            // 41.
            var needAddedCount = 40;
            List<AudioItem> newData = new List<AudioItem>();
            // Milliseconds; compared against lastTime, which is taken once, so this limits the
            // whole call rather than one request.
            int timeOut = 60000;
            int addedCount = 0;
            int likesCount = 0;
            long lastTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            UpdateProgressBarShow();

            // The loop condition tests the token passed in, while the checks inside test the
            // cancelTokenSource field; either one being cancelled ends the load.
            while (addedCount < needAddedCount && !cancellationToken.IsCancellationRequested)
            {
                if (cancelTokenSource.IsCancellationRequested)
                {
                    UpdateProgressBarHide();
                    return;
                }

                // A timeout ends the load as the end of the wall does, refresh spinner included.
                if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastTime >= timeOut)
                {
                    UpdateProgressBarHide();
                    break;
                }

                try
                {
                    // Ten posts per request, starting at offset. offset is moved forward per post
                    // below, so the next request starts after the last post handled.
                    var wallPosts = api.GetWall(ownerId, 10, offset);
                    // An empty page means the wall has no more posts; break still runs the finally
                    // block, which hands over anything collected.
                    if (wallPosts.Count == 0)
                    {
                        UpdateProgressBarHide();
                        break;
                    }

                    foreach (JObject item in wallPosts)
                    {
                        if (cancelTokenSource.IsCancellationRequested)
                        {
                            UpdateProgressBarHide();
                            return;
                        }

                        try
                        {
                            // Likes are read for every mode. A post without a likes object throws
                            // here, and the inner catch reports it, after which offset still moves
                            // past the post.
                            likesCount = item["likes"]["count"].Value<int>();

                            // Only Posts mode filters posts by likes. In the comment modes the
                            // threshold is applied to each comment instead.
                            if (objectMode == ObjectMode.Posts && likesCount < minLikes)
                            {
                                offset++;
                                continue;
                            }

                            // Posts and WallAndComments read the post's own attachments; Comments
                            // mode skips to the comment part.
                            if (objectMode == ObjectMode.WallAndComments || objectMode == ObjectMode.Posts)
                            {
                                if (cancelTokenSource.IsCancellationRequested)
                                {
                                    UpdateProgressBarHide();
                                    return;
                                }

                                // The post is both the source of attachments and the source of the
                                // like count.
                                GetAudio(newData, item, item);

                                if (cancelTokenSource.IsCancellationRequested)
                                {
                                    UpdateProgressBarHide();
                                    return;
                                }
                                //Репосты
                                if (item.ContainsKey("copy_history"))
                                {
                                    // Each entry in the repost chain is read with the outer post
                                    // as parent, so all of its tracks carry the outer post's
                                    // likes.
                                    var copyHists = (JArray)item["copy_history"];

                                    foreach (JObject copyWall in copyHists)
                                    {
                                        if (cancelTokenSource.IsCancellationRequested)
                                        {
                                            UpdateProgressBarHide();
                                            return;
                                        }

                                        GetAudio(newData, item, copyWall);

                                        if (cancelTokenSource.IsCancellationRequested)
                                        {
                                            UpdateProgressBarHide();
                                            return;
                                        }
                                    }
                                }
                            }

                            // In Posts mode the post is finished here and comments are never
                            // requested.
                            if (objectMode != ObjectMode.WallAndComments && objectMode != ObjectMode.Comments)
                            {
                                offset++;
                                continue;
                            }

                            // Skips the comments request for a post that has none.
                            if (item["comments"]["count"].Value<int>() == 0)
                            {
                                offset++;
                                continue;
                            }

                            //Получаем комментарии
                            var wallComments =
                                api.GetWallComments(
                                    ownerId,
                                    item["id"].ToString(),
                                    10,
                                    offsetComment,
                                    true);
                            // Only one page of up to 10 comments, starting at offsetComment, is
                            // read per post in this pass. After the page, offsetComment goes back
                            // to 0 and the loop moves to the next post.
                            foreach (JObject jsonComment in wallComments)
                            {
                                if (cancelTokenSource.IsCancellationRequested)
                                {
                                    UpdateProgressBarHide();
                                    return;
                                }

                                // Comments without attachments cannot hold audio and are only
                                // counted past.
                                if (!jsonComment.ContainsKey("attachments"))
                                {
                                    offsetComment++;
                                    continue;
                                }
                                likesCount = jsonComment["likes"]["count"].Value<int>();

                                // Comments below the like threshold are skipped in both comment
                                // modes.
                                if (likesCount < minLikes)
                                {
                                    offsetComment++;
                                    continue;
                                }

                                // A comment is its own parent, so its tracks show the comment's
                                // like count.
                                GetAudio(newData, jsonComment, jsonComment);

                                if (cancelTokenSource.IsCancellationRequested)
                                {
                                    UpdateProgressBarHide();
                                    return;
                                }

                                offsetComment++;

                                // Returns in the middle of the post without moving offset, so the
                                // next load fetches this post again and goes on with its comments
                                // from offsetComment. The finally block still delivers the items.
                                if (addedCount + newData.Count >= needAddedCount)
                                {
                                    UpdateProgressBarHide();
                                    return;
                                }
                            }

                            // The comment page of this post is done, so the next post starts
                            // reading its comments from the first one.
                            offsetComment = 0;
                        }
                        catch (Exception ex)
                        {
                            // An error in one post is shown as a toast, and the loop goes on with
                            // the next post.
                            Logger logger = new Logger(Activity, ex);
                            logger.DisplayToast(true);
                        }

                        // The post counts as consumed once it has been processed or has failed, so
                        // the next wall request starts after it.
                        offset++;

                        // Checked once per post. The return still runs the finally block, which
                        // delivers the batch.
                        if (addedCount + newData.Count >= needAddedCount)
                        {
                            UpdateProgressBarHide();
                            return;
                        }
                    }
                }
                catch (Api.UserAuthFailedException)
                {
                    // User password has changed
                    Intent intent = new Intent(Activity, typeof(LoginActivity));
                    // The login screen is opened for a result and this load stops. The progress
                    // bar is hidden after the loop.
                    StartActivityForResult(intent, (int)Activities.LoginActivityId);
                    break;
                }
                catch (Exception ex)
                {
                    // Any other error, such as a failed wall request, ends the whole load after a
                    // toast.
                    Logger logger = new Logger(Activity, ex);
                    logger.DisplayToast(true);
                    UpdateProgressBarHide();
                    break;
                }
                finally
                {
                    // Runs after every page and on every exit from the try, so items collected
                    // before a break, return or exception are delivered unless a cancellation has
                    // already been requested.
                    if (newData.Any() && !cancelTokenSource.IsCancellationRequested)
                    {
                        // The batch goes to the UI thread as it is, and the loader goes on with a
                        // new one. The list and the adapter are changed only on the UI thread; the
                        // cancellation check is repeated there because a refresh may have started
                        // while the callback was queued.
                        var batch = newData;
                        newData = new List<AudioItem>();
                        addedCount += batch.Count;
                        // If the fragment has no Activity, the batch is dropped, though addedCount
                        // has already counted it.
                        Activity?.RunOnUiThread(
                            () =>
                                {
                                    if (cancelTokenSource.IsCancellationRequested)
                                    {
                                        UpdateProgressBarHide();
                                        return;
                                    }

                                    if (batch.Any())
                                    {
                                        // The start of the inserted range is the old count: 12
                                        // rows plus a batch of 5 inserts positions 12 to 16.
                                        var oldListCount = list.Count;
                                        list.AddRange(batch);
                                        if (list.Count == 0)
                                        {
                                            listAdapter.NotifyDataSetChanged();
                                        }
                                        else
                                        {
                                            listAdapter.NotifyItemRangeInserted(oldListCount, batch.Count);
                                        }
                                    }

                                    // With refresh set, the spinner stops as soon as the first
                                    // batch is shown.
                                    if (refresh)
                                    {
                                        swipeContainer.Refreshing = false;
                                    }
                                });
                    }
                }
            }

            // Reached after a break or when the loop condition fails; the returns inside the loop
            // leave the spinner to the UI callbacks.
            UpdateProgressBarHide();
            // The spinner is stopped here only if the token passed in was not cancelled, so a
            // cancelled load leaves it to the load that replaces it.
            if (refresh && !cancellationToken.IsCancellationRequested)
            {
                Activity?.RunOnUiThread(() => swipeContainer.Refreshing = false);
            }
        }

        /// <summary>
        /// Background loader for Albums mode. It makes a single request for up to 100 tracks from
        /// offset, builds one AudioItem per track with the same database lookups as GetAudio, and
        /// takes the icon from the album thumbnail. The finally block always queues a UI update, so
        /// the refresh spinner is stopped even on an empty response, an error or a cancellation.
        /// Then it moves offset by the number of items built.
        /// </summary>
        private void GetAlbumsAudios(CancellationToken cancellationToken, bool refresh)
        {
            var needAddedCount = 100;

            // Without an Activity there is no UI thread to post to, so nothing is requested.
            if (Activity == null)
            {
                return;
            }

            UpdateProgressBarShow();

            List<AudioItem> newData = new List<AudioItem>();
            try
            {
                // One request per load; the scroll listener starts the next page when the list
                // nears its end.
                JArray jsonResponse = api.GetAudio(ownerId, "", false, needAddedCount, offset);
                // The return still runs the finally block, which stops the refresh spinner and
                // adds 0 to offset.
                if (jsonResponse.Count == 0)
                {
                    UpdateProgressBarHide();
                    return;
                }

                VKMusicDb.Context context = new VKMusicDb.Context();

                foreach (JObject item in jsonResponse)
                {
                    // Here the token passed in is checked, not the field. Returning still runs the
                    // finally block, so the items built so far are shown and counted in offset.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        UpdateProgressBarHide();
                        return;
                    }

                    Uri uriTrack = Uri.Parse(item["url"].ToString());
                    uriTrack = uriTrack.BuildUpon().ClearQuery().Build();

                    var newItem = new AudioItem();

                    newItem.Artist = item["artist"].ToString();
                    newItem.Title = item["title"].ToString();
                    newItem.UriTrack = uriTrack.ToString();
                    newItem.Duration = item["duration"].ToString();
                    newItem.OwnerId = item["owner_id"].ToString();
                    newItem.Id = item["id"].ToString();
                    newItem.IdFull = newItem.OwnerId + '_' + newItem.Id;

                    if (item.ContainsKey("album"))
                    {
                        // Only tracks that carry an album object get its thumbnail; the rest keep
                        // the default icon in the bind callback.
                        newItem.UriIcon = item["album"]["thumb"]["photo_135"].ToString();
                    }

                    // Same rule as in GetAudio: a known track is marked as seen, and an unknown
                    // one is inserted and saved at once.
                    var ourItem = context.Audios.Where(x => x.Id == newItem.IdFull).FirstOrDefault();
                    if (ourItem != null)
                    {
                        newItem.IsView = true;
                        newItem.IsPlay = ourItem.IsPlay;
                    }
                    else
                    {
                        ourItem = new Audio { Id = newItem.IdFull, UriTrack = newItem.UriTrack, IsPlay = false, TotalPlayback = 0 };
                        context.Audios.Add(ourItem);
                        context.SaveChanges();
                    }

                    var saved = context.SavedAudioTracks.Where(x => x.Id == newItem.IdFull).FirstOrDefault();
                    if (saved != null)
                    {
                        newItem.IsSaved = true;
                    }

                    newData.Add(newItem);
                }
            }
            catch (Api.UserAuthFailedException)
            {
                // User password has changed
                Intent intent = new Intent(Activity, typeof(LoginActivity));
                StartActivityForResult(intent, (int)Activities.LoginActivityId);
            }
            catch (Exception ex)
            {
                Logger logger = new Logger(Activity, ex);
                logger.DisplayToast(true);
                UpdateProgressBarHide();
            }
            finally
            {
                // newData is captured by the closure and is not touched after this point on the
                // background thread, so the UI thread can read it safely.
                Activity?.RunOnUiThread(
                    () =>
                        {
                            UpdateProgressBarHide();
                            if (newData.Any())
                            {
                                var oldListCount = list.Count;
                                list.AddRange(newData);
                                if (list.Count == 0)
                                {
                                    listAdapter.NotifyDataSetChanged();
                                }
                                else
                                {
                                    listAdapter.NotifyItemRangeInserted(oldListCount, newData.Count);
                                }
                            }

                            if (refresh)
                            {
                                swipeContainer.Refreshing = false;
                            }
                        });
                // Runs on the background thread after the UI update is queued. After an exception
                // halfway through, only the tracks built before it are added, so the next load
                // asks for the rest again.
                offset += newData.Count;
                UpdateProgressBarHide();
            }
        }

        /// <summary>
        /// Empties the list and reloads from the start. If a load is running, it is cancelled, and
        /// a pool task waits for it to end, resets the offsets and positions, and then clears the
        /// list and starts a new load on the UI thread. Otherwise the same steps run directly on
        /// the calling thread. Both paths pick the loader from objectMode when the new task starts.
        /// </summary>
        protected override void RefreshList()
        {
            base.RefreshList();
            if (taskGetAudios != null && !taskGetAudios.IsCompleted)
            {
                // Cancels the current source, which both loaders poll between posts, comments and
                // tracks.
                cancelTokenSource.Cancel();

                // Сделал так же как и с подгрузкой. Нужно убедиться что подгрузка завершилась и можно очищать список.
                Task.Factory.StartNew(() =>
                    {
                        // Polls every 10 ms. The offsets must not be reset while the old task can
                        // still move them, or the new load would start at a shifted position.
                        while (!taskGetAudios.IsCompleted)
                        {
                            Task.Delay(10).Wait();
                        }

                        offset = 0;
                        offsetComment = 0;
                        // -1 means no row is highlighted and the save button has no target.
                        curPosition = -1;
                        playPosition = 0;

                        Activity?.RunOnUiThread(() =>
                            {
                                var count = list.Count();
                                list.Clear();
                                // The list is cleared before the new task starts, so its first
                                // batch is inserted from position 0.
                                listAdapter.NotifyItemRangeRemoved(0, count);
                                // A fresh source has to exist before the new task starts, or its
                                // checks of the field would see the old cancellation and stop at
                                // once.
                                cancelTokenSource = new CancellationTokenSource();
                                taskGetAudios = Task.Factory.StartNew(
                                    () =>
                                        {
                                            if (objectMode != ObjectMode.Albums)
                                            {
                                                GetAudios(cancelTokenSource.Token, true);
                                            }
                                            else
                                            {
                                                GetAlbumsAudios(cancelTokenSource.Token, true);
                                            }
                                        });
                            });
                    });
            }
            else
            {
                // No load is running, so the list and offsets can be reset right away without
                // waiting.
                var count = list.Count();
                list.Clear();
                listAdapter.NotifyItemRangeRemoved(0, count);

                offset = 0;
                offsetComment = 0;
                curPosition = -1;
                playPosition = 0;

                cancelTokenSource = new CancellationTokenSource();
                taskGetAudios = Task.Factory.StartNew(
                    () =>
                        {
                            if (objectMode != ObjectMode.Albums)
                            {
                                GetAudios(cancelTokenSource.Token, true);
                            }
                            else
                            {
                                GetAlbumsAudios(cancelTokenSource.Token, true);
                            }
                        });
            }
        }

        /// <summary>
        /// Switches playback to the row at position. The currently playing track's time is first
        /// added to its TotalPlayback. Then the save button is updated, the row is marked as
        /// playing in memory and in Audios with LastPlay, the track is handed to the player, and
        /// the list is redrawn so the highlight moves. Any exception, such as the track having no
        /// Audios row, ends as a toast.
        /// </summary>
        protected override void LoadAudio(int position)
        {
            base.LoadAudio(position);

            try
            {
                // An out-of-range or empty list leaves playback and highlighting as they are.
                if (position < 0 || position >= list.Count || list.Count == 0)
                {
                    return;
                }

                VKMusicDb.Context context = new VKMusicDb.Context();

                // Before switching, the playing time of the track the player holds is added to its
                // TotalPlayback total; a refresh or another screen may have changed the rows since
                // it started. A track that no list has recorded has no total.
                if (mps.IsPlaying())
                {
                    var lastItem = mps.Track;
                    var audioTrack = context.Audios.Where(a => a.Id == lastItem.IdFull).FirstOrDefault();
                    if (audioTrack != null)
                    {
                        // GetCurrentPosition is added to the stored total as it is, so repeated
                        // switches accumulate the time played on each one.
                        audioTrack.TotalPlayback += mps.GetCurrentPosition();
                        context.Entry(audioTrack).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                        context.SaveChanges();
                    }
                }

                var item = list[position];
                // Обновляем кнопку сохранить трек
                var saveAudioTrack = context.SavedAudioTracks.Where(s => s.Id == item.IdFull).FirstOrDefault();
                // An already saved track hides the save button; otherwise it is shown with the
                // download icon.
                if (saveAudioTrack != null)
                {
                    controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
                }
                else
                {
                    controllerAudioPlayer.Holder.PlayerSave.SetImageResource(Resource.Drawable.ic_download_white_24dp);
                    controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Visible;
                }

                // Визуальная смена трека
                item.IsPlay = true;
                // The row was inserted when the item was built, so it is expected to exist. If it
                // does not, the next line throws and the catch shows a toast.
                var itemCurOurAudio = context.Audios.Where(a => a.Id == item.IdFull).FirstOrDefault();
                itemCurOurAudio.IsPlay = true;
                itemCurOurAudio.LastPlay = DateTime.Now;
                // Attach with Modified makes SaveChanges write every column of the row, not just
                // the two changed.
                context.Attach(itemCurOurAudio).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                context.SaveChanges();

                controllerAudioPlayer.SetVisibility(true);
                controllerAudioPlayer.SetTitle(item.Artist + " - " + item.Title);

                // The played row's position goes into the saved state.
                playPosition = position;

                // The track must be set before Play, so the player starts the new item rather than
                // the previous one.
                mps.Track = item;
                mediaController?.GetTransportControls().Play();
                curPosition = position;
                // A full rebind is needed because both the old and the new curPosition rows change
                // their background.
                listAdapter.NotifyDataSetChanged();
            }
            catch (Exception ex)
            {
                Logger logger = new Logger(Activity, ex);
                logger.DisplayToast(true);
            }
        }

        /// <summary>
        /// Caches the views of one item_audio row. The click handlers read AdapterPosition when the
        /// click happens, so a recycled holder reports its current row, not the one it was created
        /// for.
        /// </summary>
        private class ViewHolder : RecyclerView.ViewHolder
        {

            public ImageView Icon;
            public TextView Likes;
            public TextView Title;
            public TextView Artist;
            public TextView Duration;
            public ImageView State;
            public ImageView Saved;
            public ImageButton More;
            public ImageView Favorite;

            public ViewHolder(View itemView, Action<int> click, Action<int, View> clickMore)
                : base(itemView)
            {
                // Locate and cache view references:
                itemView.Click += (sender, e) => click(AdapterPosition);
                Icon = itemView.FindViewById<ImageView>(Resource.Id.iv_extra);
                Title = itemView.FindViewById<TextView>(Resource.Id.tv_title);
                Artist = itemView.FindViewById<TextView>(Resource.Id.tv_artist);
                Duration = itemView.FindViewById<TextView>(Resource.Id.tv_duration);
                Likes = itemView.FindViewById<TextView>(Resource.Id.tv_likes);
                State = itemView.FindViewById<ImageView>(Resource.Id.track_state);
                Saved = itemView.FindViewById<ImageView>(Resource.Id.account_downloaded);
                More = itemView.FindViewById<ImageButton>(Resource.Id.open_more);
                // The button passes itself so the popup menu can be anchored to it.
                More.Click += (sender, e) => clickMore(AdapterPosition, More);
                Favorite = itemView.FindViewById<ImageView>(Resource.Id.audio_is_fave);
            }
        }

        /// <summary>
        /// Builds the fragment with its arguments bundle. OnCreate reads these keys back, and
        /// OnSaveInstanceState writes the same keys so a restored fragment reads them the same way.
        /// </summary>
        public static AudioOwnerFragment newInstance(int owner_resource, String title, string owner_id,
            string access_token, string secret, string id_user)
        {
            Bundle bundle = new Bundle();
            bundle.PutInt("owner_resource", owner_resource);
            bundle.PutString("title", title);
            bundle.PutString("owner_id", owner_id);
            bundle.PutString("access_token", access_token);
            bundle.PutString("secret", secret);
            bundle.PutString("id_user", id_user);

            AudioOwnerFragment audioSourceFragment = new AudioOwnerFragment() { Arguments = bundle };
            return audioSourceFragment;
        }

        public AudioOwnerFragment()
            : base()
        {
        }

        /// <summary>
        /// Reads the fragment state from saved state if there is one, otherwise from the arguments,
        /// and builds the API client with a generated user agent.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            inflater = (LayoutInflater)Activity.GetSystemService(Android.Content.Context.LayoutInflaterService);

            // The instance is kept across configuration changes, so list, offsets and the running
            // task survive; OnViewCreated then reloads only if the list is empty.
            RetainInstance = true;

            HasOptionsMenu = true;

            Bundle sis;
            if (savedInstanceState == null)
            {
                sis = base.Arguments;
            }
            else
            {
                sis = savedInstanceState;
            }
            owner_nav_id = sis.GetInt("owner_resource");
            title = sis.GetString("title");
            ownerId = sis.GetString("owner_id");
            access_token = sis.GetString("access_token");
            secret = sis.GetString("secret");
            idUser = sis.GetString("id_user");

            // The arguments bundle has no positions, so on first creation Bundle.GetInt returns 0
            // for both.
            curPosition = sis.GetInt("cur_position");
            playPosition = sis.GetInt("play_position");

            UserAgent ua = Helpers.ExUserAgent.Generate();
            // Credentials for the client are always taken from the arguments, even when the other
            // fields came from saved state.
            api = new Api(
                base.Arguments.GetString("access_token"),
                base.Arguments.GetString("secret"),
                ua);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_audio_wall, container, attachToRoot: false);
        }

        /// <summary>
        /// Connects the views, which are looked up through the Activity: the swipe refresh, the
        /// list and its adapter, the player save button, the like filters, row and menu clicks, and
        /// loading on scroll. It starts the first load if the list is empty. With a retained
        /// instance the list may already hold rows, and then nothing is reloaded.
        /// </summary>
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            swipeContainer = (SwipeRefreshLayout)Activity.FindViewById(Resource.Id.swipeContainer);
            swipeContainer.Refresh += (s, args) =>
                {
                    RefreshList();
                };

            listView = (RecyclerView)Activity.FindViewById(Resource.Id.listViewAudio);
            listView.HasFixedSize = true;
            layoutManager = new LinearLayoutManager(Activity);
            listView.SetLayoutManager(layoutManager);

            // The adapter gets the same list reference, so its ItemCount follows every change made
            // to list.
            listAdapter = new ArrayAdapter(list)
            {
                // Instantiate the OnCreateViewHolder method.
                OnCreateViewHolderImpl = (ViewGroup parent, int viewType) =>
                {
                    return new ViewHolder(LayoutInflater.From(Activity).Inflate(Resource.Layout.item_audio, parent, false),
                        listAdapter.Click,
                        listAdapter.ClickMore);
                },

                // Instantiate the OnBindViewHolder method.
                OnBindViewHolderImpl = (ViewHolder holder, int position) =>
                {
                    try
                    {
                        var item = list[position];

                        // Only the row at curPosition gets the active color; every other row has
                        // its background cleared, so a recycled view does not keep an old
                        // highlight.
                        if (position == curPosition)
                        {
                            holder.ItemView.SetBackgroundColor(
                            new Color(ContextCompat.GetColor(Activity, Resource.Color.activeItemView)));
                        }
                        else
                        {
                            // Color.Argb(0, 0, 0, 0) is 0, and a resource id of 0 removes the
                            // background.
                            holder.ItemView.SetBackgroundResource(Color.Argb(0, 0, 0, 0));
                        }

                        holder.Likes.Text = item.Likes;
                        holder.Title.Text = item.Title;
                        holder.Artist.Text = item.Artist;

                        // Duration is in seconds: 245 gives 4 minutes and 5 seconds, and a
                        // one-digit second gets a leading zero, giving "4:05".
                        var duration = int.Parse(item.Duration);
                        var minutes = duration / 60;
                        var seconds = duration % 60;

                        holder.Duration.Text = minutes + ":" + (seconds.ToString().Length == 1 ? "0" + seconds : seconds.ToString());

                        if (!item.UriIcon.Equals(""))
                        {
                            // On a cache miss the default icon is shown at once, and the image is
                            // downloaded asynchronously; later binds of any row with the same URL
                            // use the cached bitmap.
                            if (!imgCash.ContainsKey(item.UriIcon))
                            {
                                item.Icon = imgCash["ic_launcher"];
                                holder.Icon.SetImageBitmap(item.Icon);
                                var postRequest = new Request.Builder().Url(item.UriIcon).Build();
                                httpClient.NewCall(postRequest).Enqueue(
                                    (call, response) =>
                                        {
                                            try
                                            {
                                                // The image is decoded from the response stream and
                                                // given rounded corners of radius 10 before it is
                                                // cached.
                                                item.Icon = BitmapFactory.DecodeStream(response.Body().ByteStream());
                                                item.Icon = helpers.BitmapHelper.GetRoundedCornerBitmap(item.Icon, 10);
                                                var url = item.UriIcon;
                                                // Locks the fragment so two callbacks finishing for
                                                // the same URL cannot both add it; the first bitmap
                                                // stored wins.
                                                lock (this)
                                                {
                                                    if (!imgCash.ContainsKey(url))
                                                    {
                                                        imgCash.Add(url, item.Icon);
                                                    }
                                                }

                                                // The holder is looked up again by position because
                                                // the original one may have been recycled. A null
                                                // result means the row is off screen, and it takes
                                                // the cached icon on its next bind.
                                                Activity?.RunOnUiThread(() =>
                                                    {
                                                        var viewHolder = (ViewHolder)listView.FindViewHolderForAdapterPosition(position);
                                                        if (viewHolder != null)
                                                        {
                                                            viewHolder.Icon.SetImageBitmap(item.Icon);
                                                        }
                                                    });
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger logger = new Logger(Activity, ex);
                                                logger.DisplayToast(true);
                                            }
                                            finally
                                            {
                                                // The body is closed whether or not decoding
                                                // succeeded.
                                                response.Body().Close();
                                            }
                                        },
                                    (call, e) =>
                                        {
                                            // The request could not be executed due to cancellation, a connectivity problem or a timeout.
                                        });
                            }
                            else
                            {
                                item.Icon = imgCash[item.UriIcon];
                                holder.Icon.SetImageBitmap(item.Icon);
                            }
                        }
                        else
                        {
                            item.Icon = imgCash["ic_launcher"];
                            holder.Icon.SetImageBitmap(item.Icon);
                        }

                        // A badge appears for a track not seen before (play icon) or one marked as
                        // playing (pause icon); when both hold, the pause icon wins because it is
                        // set last.
                        if (!item.IsView || item.IsPlay)
                        {
                            holder.State.Visibility = ViewStates.Visible;

                            if (!item.IsView)
                            {
                                holder.State.SetImageResource(Resource.Drawable.ic_play_circle_filled_white_36dp);
                            }

                            if (item.IsPlay)
                            {
                                holder.State.SetImageResource(Resource.Drawable.ic_pause_circle_filled_white_36dp);
                            }
                        }
                        else
                        {
                            holder.State.Visibility = ViewStates.Gone;
                        }

                        if (item.IsSaved)
                        {
                            holder.Saved.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            holder.Saved.Visibility = ViewStates.Gone;
                        }

                        // In Albums mode the favorite mark is hidden for each bound row.
                        if (objectMode == ObjectMode.Albums)
                        {
                            holder.Favorite.Visibility = ViewStates.Gone;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger logger = new Logger(Activity, ex);
                        logger.DisplayToast(true);
                    }
                },
            };

            listView.SetAdapter(listAdapter);

            // The player controller is found by a tag equal to its type name. Its save button
            // stays hidden until LoadAudio picks a track.
            controllerAudioPlayer = (ControllerAudioPlayer)
                FragmentManager.FindFragmentByTag(typeof(ControllerAudioPlayer).Name);

            controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
            controllerAudioPlayer.Holder.PlayerSave.SetOnClickListener(new helpers.ListnerHelper.OnClickListener
            {
                OnClickImpl = (View v) =>
                {
                    // Without a valid current row, for example after a refresh set curPosition to
                    // -1, the tap does nothing.
                    if (curPosition < 0 || curPosition >= list.Count)
                    {
                        return;
                    }

                    // The row is marked and redrawn before SaveTrack is called, so it shows as
                    // saved even while saving is still in progress.
                    var item = list[curPosition];
                    item.IsSaved = true;
                    listAdapter.NotifyItemChanged(curPosition);
                    SaveTrack(item);
                }
            });

            tvMinLikes = (TextView)Activity.FindViewById(Resource.Id.textViewtMinLikes);
            spinnerMaxMultiplier = (Spinner)Activity.FindViewById(Resource.Id.spinMaxMultiplier);
            var spinnerAdapterMaxMultiplier = Android.Widget.ArrayAdapter.CreateFromResource(
                Activity,
                Resource.Array.MaxMultiplierLikes,
                Resource.Layout.support_simple_spinner_dropdown_item);

            spinnerAdapterMaxMultiplier.SetDropDownViewResource(Resource.Layout.support_simple_spinner_dropdown_item);
            spinnerMaxMultiplier.Adapter = spinnerAdapterMaxMultiplier;

            // Recomputes minLikes from the current seek bar value and the new multiplier. For
            // example, progress 7 at position 3 gives 7000. It reloads the list, unless the same
            // position was selected again.
            spinnerMaxMultiplier.ItemSelected += (object sender, AdapterView.ItemSelectedEventArgs eventArgs) =>
                {
                    if (spinnerMaxMultiplierLastPosition == eventArgs.Position)
                    {
                        return;
                    }
                    minLikes = sbMinLikes.Progress;
                    if (eventArgs.Position == 1)
                    {
                        minLikes *= 10;
                    }
                    else if (eventArgs.Position == 2)
                    {
                        minLikes *= 100;
                    }
                    else if (eventArgs.Position == 3)
                    {
                        minLikes *= 1000;
                    }

                    spinnerMaxMultiplierLastPosition = eventArgs.Position;

                    RefreshList();
                };

            sbMinLikes = (SeekBar)Activity.FindViewById(Resource.Id.seekBarMinLikes);
            tvMinLikes.Text = sbMinLikes.Progress.ToString();
            // Only the label follows the drag; the list reloads when the finger is lifted.
            sbMinLikes.ProgressChanged += (object sender, SeekBar.ProgressChangedEventArgs eventArgs) =>
                {
                    tvMinLikes.Text = eventArgs.Progress.ToString();
                };
            // Applies the spinner's current multiplier to the released value and reloads from the
            // start.
            sbMinLikes.StopTrackingTouch += (object sender, SeekBar.StopTrackingTouchEventArgs eventArgs) =>
                {
                    minLikes = eventArgs.SeekBar.Progress;
                    int itemPosition = spinnerMaxMultiplier.SelectedItemPosition;
                    if (itemPosition == 1)
                    {
                        minLikes *= 10;
                    }
                    else if (itemPosition == 2)
                    {
                        minLikes *= 100;
                    }
                    else if (itemPosition == 3)
                    {
                        minLikes *= 1000;
                    }
                    RefreshList();
                };

            listAdapter.Click += (int position) =>
                {
                    LoadAudio(position);
                };

            // Opens the row's popup menu. Saving ahead is disabled for a saved track, and the menu
            // helper forces the item icons to show. The item and position are captured when the
            // popup opens.
            listAdapter.ClickMore += (int position, View v) =>
                {
                    Android.Support.V7.Widget.PopupMenu popup = new Android.Support.V7.Widget.PopupMenu(Activity, v);
                    popup.Inflate(Resource.Menu.menu_audio_more);
                    AudioItem curentItem = list[position];
                    if (curentItem.IsSaved)
                    {
                        popup.Menu.FindItem(Resource.Id.typeUploadPre).SetEnabled(false);
                    }

                    popup.SetOnMenuItemClickListener(new helpers.ListnerHelper.OnMenuItemClickListener
                    {
                        OnMenuItemClickImpl = (IMenuItem item) =>
                        {
                            switch (item.ItemId)
                            {
                                case Resource.Id.typeAdd:
                                    {
                                        AddToMyAudios(curentItem.Id, curentItem.OwnerId);
                                        return true;
                                    }
                                case Resource.Id.typeUploadPre:
                                    {
                                        curentItem.IsSaved = true;
                                        listAdapter.NotifyItemChanged(position);
                                        SaveTrack(curentItem);
                                        return true;
                                    }
                                case Resource.Id.typeUpload:
                                    {
                                        SaveToMemoryCheck(curentItem);
                                        return true;
                                    }
                            }
                            return false;
                        },
                    });
                    MenuPopupHelper menuHelper = new MenuPopupHelper(Context, (MenuBuilder)popup.Menu, v);
                    menuHelper.SetForceShowIcon(true);
                    menuHelper.Show();
                };

            // When the last visible row comes within visibleThreshold of the end, the next page is
            // loaded, but only if no load is running, since two loads would both move offset.
            listView.AddOnScrollListener(new helpers.ListnerHelper.OnScrollListener
            {
                OnScrolledImpl = (RecyclerView recyclerView, int dx, int dy) =>
                {
                    // Trigger the loading of more data when we near the bottom of list.
                    if (layoutManager.ItemCount <= (layoutManager.FindLastVisibleItemPosition() + visibleThreshold))
                    {
                        if (taskGetAudios == null || taskGetAudios.IsCompleted)
                        {
                            cancelTokenSource = new CancellationTokenSource();
                            taskGetAudios = Task.Factory.StartNew(
                                () =>
                                    {
                                        if (objectMode != ObjectMode.Albums)
                                        {
                                            // refresh is true here as well, so a pull-to-refresh
                                            // spinner still showing is stopped by this load.
                                            GetAudios(cancelTokenSource.Token, true);
                                        }
                                        else
                                        {
                                            GetAlbumsAudios(cancelTokenSource.Token, true);
                                        }
                                    });
                        }
                    }
                },
            });

            // First load for a new view. A retained fragment with rows keeps them and its offsets.
            if (list.Count == 0 && api != null)
            {
                RefreshList();
            }
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.wall_type_menu, menu);
            optionMenu = menu;
        }

        /// <summary>
        /// Handles the mode and play-mode items. A mode item sets objectMode, shows or hides the
        /// like filters and the play-mode item, resets both filters to 0, and puts a white copy of
        /// its icon on the toolbar's typeLoadWay item. The play-mode item toggles between Repeat
        /// and Shuffle and keeps the last mode icon. Every handled item ends in RefreshList.
        /// Unknown ids go to the base class.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // Picking the mode that is already active neither resets the filters nor reloads. The
            // play-mode item is never stored here, so it can be toggled again and again.
            if (lastMenuItemSelected == item.ItemId)
            {
                return true;
            }

            var layoutTypeLoad = (LinearLayout)Activity.FindViewById(Resource.Id.LayoutTypeLoad);
            // Shown only in Albums mode, the only mode whose item makes it visible.
            IMenuItem menItemPlayMode = optionMenu.FindItem(Resource.Id.action_play_mode);
            switch (item.ItemId)
            {
                case Resource.Id.typeLoadPosts:
                    objectMode = ObjectMode.Posts;
                    layoutTypeLoad.Visibility = ViewStates.Visible;
                    menItemPlayMode.SetVisible(false);
                    break;
                case Resource.Id.typeLoadComments:
                    objectMode = ObjectMode.Comments;
                    layoutTypeLoad.Visibility = ViewStates.Visible;
                    menItemPlayMode.SetVisible(false);
                    break;
                case Resource.Id.typeLoadAlbums:
                    objectMode = ObjectMode.Albums;
                    layoutTypeLoad.Visibility = ViewStates.Gone;
                    menItemPlayMode.SetVisible(true);
                    break;
                case Resource.Id.action_play_mode:
                    // A play mode other than Repeat or Shuffle stays unchanged, but the list is
                    // still reloaded below.
                    if (playMode == PlayMode.Repeat)
                    {
                        playMode = PlayMode.Shuffle;
                        item.SetIcon(Resource.Drawable.ic_shuffle);
                    }
                    else if (playMode == PlayMode.Shuffle)
                    {
                        playMode = PlayMode.Repeat;
                        item.SetIcon(Resource.Drawable.ic_repeat);
                    }
                    break;
                default:
                    return base.OnOptionsItemSelected(item);
            }

            Drawable menuIcon;
            if (item.ItemId != Resource.Id.action_play_mode)
            {
                lastMenuItemSelected = item.ItemId;
                // A new mode starts with no like threshold. Setting the progress to 0 updates the
                // label through ProgressChanged, but StopTrackingTouch does not fire, so that
                // handler does not reload a second time.
                minLikes = 0;
                spinnerMaxMultiplier.SetSelection(0, false);
                sbMinLikes.Progress = 0;
                // Mutate on a new drawable keeps the tint below from changing the icon shown in
                // the menu itself.
                menuIcon = item.Icon.GetConstantState().NewDrawable().Mutate();
            }
            else
            {
                // For the play-mode item the toolbar keeps showing the icon of the last chosen
                // mode.
                menuIcon = optionMenu.FindItem(lastMenuItemSelected).Icon.GetConstantState().NewDrawable().Mutate();
            }
            var wallMode = (ActionMenuItemView)Activity.FindViewById(Resource.Id.typeLoadWay);
            Drawable newMenutIcon = menuIcon.GetConstantState().NewDrawable().Mutate();
            // SrcIn paints every opaque pixel of the icon white while keeping its shape.
            newMenutIcon.SetColorFilter(Color.White, PorterDuff.Mode.SrcIn);
            wallMode.SetIcon(newMenutIcon);
            RefreshList();
            return true;
        }

        /// <summary>
        /// Checks this owner's drawer item and sets the toolbar title each time the fragment comes
        /// back to the front.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            var navView = (NavigationView)Activity.FindViewById(Resource.Id.nav_view);
            navView.Menu.FindItem(owner_nav_id).SetChecked(true);
            ((Android.Support.V7.App.AppCompatActivity)Activity).SupportActionBar.Title = title;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        /// <summary>
        /// Writes the same keys that newInstance puts in the arguments, plus both positions, so
        /// OnCreate can rebuild from either bundle.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutInt("owner_resource", owner_nav_id);
            outState.PutString("title", title);
            outState.PutString("owner_id", ownerId);
            outState.PutString("access_token", access_token);
            outState.PutString("secret", secret);
            outState.PutString("id_user", idUser);

            outState.PutInt("cur_position", curPosition);
            outState.PutInt("play_position", playPosition);
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// One row of the list. Likes is the count as text and is null when the source had none.
        /// IsView means the track already had an Audios row when it was loaded, IsPlay is copied
        /// from that row or set by LoadAudio, and IsSaved comes from SavedAudioTracks.
        /// </summary>
        private class AudioItem : Track
        {
            public string Id = "";
            public string OwnerId = "";
            public string Likes;
            public string WallId;
            public bool IsView;
            public bool IsPlay;
            public bool IsSaved;
        }

        /// <summary>
        /// Adapter that leaves view creation and binding to callbacks set by the fragment.
        /// ItemCount reads the shared list directly, so each change to that list must be followed
        /// by a matching Notify call.
        /// </summary>
        private class ArrayAdapter : RecyclerView.Adapter
        {
            private List<AudioOwnerFragment.AudioItem> list;
            public Action<int> Click;
            public Action<int, View> ClickMore;

            public delegate RecyclerView.ViewHolder DOnCreateViewHolder(ViewGroup parent, int viewType);
            public Action<ViewHolder, int> OnBindViewHolderImpl;
            public DOnCreateViewHolder OnCreateViewHolderImpl;

            public ArrayAdapter(List<AudioItem> list)
            {
                this.list = list;
            }

            public override int ItemCount
            {
                get
                {
                    return list.Count;
                }
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                // If no bind callback is set, rows are left as created.
                OnBindViewHolderImpl?.Invoke((ViewHolder)holder, position);
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                // The create callback must be set before the adapter is attached, since it is
                // called without a null check.
                return OnCreateViewHolderImpl(parent, viewType);
            }
        }
    }
}
