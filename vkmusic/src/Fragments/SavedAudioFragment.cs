/*
 * Shows the tracks saved in the local database as a list, plays a tapped track, and removes tracks
 * from both the media cache and the database. A background load reads every saved row, ordered by
 * artist and title in repeat mode or shuffled in shuffle mode, and turns each row into a list
 * item. It then hands the batch to the UI thread. Each track whose save state is not Saved gets a
 * poller that re-reads its row about once a second and pushes the download progress into the
 * progress bar of the row showing that track. RefreshList cancels the load and the pollers through
 * the shared token source, and starts a fresh load only after all of them have stopped.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using System;
using Android.OS;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Android.Support.V7.Widget;
using Android.Graphics;
using VKMusicDb;
using Com.Google.Android.Exoplayer2.Upstream.Cache;
using Com.Google.Android.Exoplayer2.Upstream;
using Android.Net;
using System.Linq;
using Android.Support.V7.App;
using Android.Support.V4.Widget;
using System.Threading;
using System.Threading.Tasks;
using static vkmusic.helpers.ListnerHelper;
using Android.Support.V4.Content;
using Android.Support.V4.Media;
using vkmusic.Fragments.Audios;
using Android.Support.Design.Widget;
using Android.Support.V7.View.Menu;

namespace vkmusic.Fragments
{
    /// <summary>
    /// Works on one list that the adapter shares. The load thread only appends to it through a
    /// UI-thread callback, and curPosition indexes into it, so every insert or removal must keep
    /// curPosition in step.
    /// </summary>
    public class SavedAudioFragment : ListAudioFragment
    {
        /// <summary>
        /// Reads AdapterPosition at click time rather than at bind time, so a click reports the
        /// row's current index even after rows above it were removed.
        /// </summary>
        private class ViewHolder : RecyclerView.ViewHolder
        {
            public ImageView Icon;
            public TextView Title;
            public TextView Artist;
            public TextView Duration;
            public ProgressBar ProgressBar;
            public ImageButton More;

            public ViewHolder(View itemView, Action<int> click, Action<int, View> clickMore) : base(itemView)
            {
                itemView.Click += (sender, e) => click(base.AdapterPosition);

                Icon = itemView.FindViewById<ImageView>(Resource.Id.play_audio_list_item_icon);
                Title = itemView.FindViewById<TextView>(Resource.Id.song_name);
                Artist = itemView.FindViewById<TextView>(Resource.Id.singer_name);
                Duration = itemView.FindViewById<TextView>(Resource.Id.song_length);
                ProgressBar = itemView.FindViewById<ProgressBar>(Resource.Id.progressBarDownload);
                More = itemView.FindViewById<ImageButton>(Resource.Id.buttonMore);
                More.Click += (sender, e) => clickMore(base.AdapterPosition, More);
            }
        }

        /// <summary>
        /// Adds save progress to a repository track. ProgressBar is the bar of the row that last
        /// bound this item, which is what lets a poller update the row on screen.
        /// </summary>
        private class AudioItem : MusicRepository.Track
        {
            public ProgressBar ProgressBar;
            public string OwnerId = "";
            public SaveStates SaveState { get; set; }
            public long AlreadyCachedBytes { get; set; }
            public long ContentLength { get; set; }
        }

        /// <summary>
        /// Holds the fragment's own list instance, so the fragment changes that list directly and
        /// then calls the matching Notify method. Creation, binding and clicks are all supplied as
        /// delegates by the fragment.
        /// </summary>
        private class ArrayAdapter : RecyclerView.Adapter
        {
            public delegate RecyclerView.ViewHolder DOnCreateViewHolder(ViewGroup parent, int viewType);

            public Action<ViewHolder, int> OnBindViewHolderImpl;
            public DOnCreateViewHolder OnCreateViewHolderImpl;
            public Action<int> Click;
            public Action<int, View> ClickMore;

            private List<AudioItem> list;

            public ArrayAdapter(List<AudioItem> list)
            {
                this.list = list;
            }

            public override int ItemCount
            {
                get { return list.Count; }
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                OnBindViewHolderImpl?.Invoke((ViewHolder)holder, position);
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                return OnCreateViewHolderImpl(parent, viewType);
            }
        }

        private List<AudioItem> list = new List<AudioItem>();
        private ArrayAdapter listAdapter;
        private LinearLayoutManager layoutManager;

        /// <summary>
        /// Static, so pollers outlive a single fragment instance. Entries are keyed by track id,
        /// with at most one poller per id. Add throws when an entry for the same id is still
        /// present.
        /// </summary>
        private static IDictionary<string, Task> progressBarTasks = new ConcurrentDictionary<string, Task>();
        private static IDictionary<string, Task> ProgressBarTasks
        {
            // Each read first drops finished tasks, so a loop that waits on Any ends once every
            // poller has returned.
            get
            {
                // Clean up ProgressBarTasks
                foreach (var t in progressBarTasks.Where((t) => t.Value.IsCompleted).ToArray())
                {
                    progressBarTasks.Remove(t.Key);
                }
                return progressBarTasks;
            }
        }

        /// <summary>
        /// taskGetAudios is the running or last load. refreshPending is true from the moment a
        /// deferred reload is scheduled until it starts on the UI thread.
        /// </summary>
        private Task taskGetAudios;
        private bool refreshPending;

        /// <summary>
        /// Runs on a worker thread started by RefreshList. Items are gathered in newData and only
        /// touch the shared list inside the UI-thread callback in finally.
        /// </summary>
        private void LoadAudiosFromCache(CancellationToken cancellationToken, bool refresh)
        {
            UpdateProgressBarShow();
            var newData = new List<AudioItem>();
            try
            {
                var db = new VKMusicDb.Context();

                List<SavedAudioTrack> audios;
                // Repeat sorts in the query. Shuffle loads all rows first and then orders them by
                // a random key in memory, so each load yields a new order.
                if (playMode == PlayMode.Repeat)
                {
                    audios = db.SavedAudioTracks.OrderBy(s => s.Artist).ThenBy(s => s.Title).ToList();
                }
                else if (playMode == PlayMode.Shuffle)
                {
                    var random = new Random();
                    audios = db.SavedAudioTracks.AsEnumerable().OrderBy(s => random.Next()).ToList();
                }
                else throw new Exception("Неизвестный режим воспроизведения");

                if (audios.Any())
                {
                    foreach (var dbItem in audios)
                    {
                        // Returning here still runs the finally block, which then sees the
                        // cancellation and drops the partial batch.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            UpdateProgressBarHide();
                            return;
                        }

                        var item = new AudioItem();
                        item.Artist = dbItem.Artist;
                        item.Title = dbItem.Title;
                        item.UriTrack = dbItem.UriTrack;
                        item.Duration = dbItem.Duration;
                        item.SaveState = dbItem.SaveState;
                        item.IdFull = dbItem.Id;
                        item.AlreadyCachedBytes = dbItem.AlreadyCachedBytes;
                        item.ContentLength = dbItem.ContentLength;
                        // The icon is decoded as a mutable bitmap. Rows without icon bytes leave
                        // Icon null, so the row shows no image.
                        Android.Graphics.BitmapFactory.Options bitmapOptions = new Android.Graphics.BitmapFactory.Options();
                        bitmapOptions.InMutable = true;
                        if (dbItem.Icon != null) item.Icon = BitmapFactory.DecodeByteArray(dbItem.Icon, 0, dbItem.Icon.Length, bitmapOptions);

                        if (item.SaveState != SaveStates.Saved)
                        {
                            // The poller keeps running after the load returns. It stops when the
                            // row reaches Saved, when the row is deleted, when cancellation is
                            // seen, or when an exception ends it.
                            ProgressBarTasks.Add(item.IdFull, Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    while (item.SaveState != SaveStates.Saved)
                                    {
                                        if (cancellationToken.IsCancellationRequested)
                                        {
                                            break;
                                        }

                                        using var pollDb = new VKMusicDb.Context();
                                        // A missing row, for example one deleted by RemoveAudio,
                                        // ends the poller.
                                        var savedTrack = pollDb.SavedAudioTracks.FirstOrDefault((s) => s.Id == item.IdFull);
                                        if (savedTrack == null)
                                        {
                                            break;
                                        }

                                        item.SaveState = savedTrack.SaveState;
                                        item.ContentLength = savedTrack.ContentLength;
                                        item.AlreadyCachedBytes = savedTrack.AlreadyCachedBytes;

                                        // The bar is null until the row has been bound once, so
                                        // rows never scrolled into view are only tracked in the
                                        // item's fields.
                                        if (item.ProgressBar != null)
                                        {
                                            Activity?.RunOnUiThread(() =>
                                            {
                                                // The callback runs later on the UI thread, so
                                                // cancellation is checked again there before any
                                                // view is touched.
                                                if (cancellationToken.IsCancellationRequested) return;

                                                // Bytes become kilobytes for the bar. For example,
                                                // ContentLength 4,194,304 gives Max 4096, and
                                                // AlreadyCachedBytes 1,048,576 gives Progress 1024,
                                                // a quarter full.
                                                item.ProgressBar.Max = ((int)item.ContentLength / 1024);
                                                item.ProgressBar.Progress = ((int)item.AlreadyCachedBytes / 1024);
                                                item.ProgressBar.Invalidate();

                                                if (item.SaveState == SaveStates.Saved)
                                                {
                                                    item.ProgressBar.Visibility = ViewStates.Gone;
                                                }
                                                else
                                                {
                                                    item.ProgressBar.Visibility = ViewStates.Visible;
                                                }

                                                // Rebinds every row on each round of each poller,
                                                // which also refreshes the bar reference stored in
                                                // each item.
                                                listAdapter.NotifyDataSetChanged();
                                            }
                                            );
                                        }

                                        // Sleeps for about a second. Cancelling the token source
                                        // wakes it early, and the exception is swallowed so the
                                        // check at the top of the loop decides whether to stop.
                                        try { Task.Delay(1000, cancelTokenSource.Token).Wait(cancelTokenSource.Token); } catch (Exception) { };
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failing poller shows a toast and returns. Its finished
                                    // task is then pruned on the next dictionary read.
                                    new Logger(Activity, e).DisplayToast(true);
                                }
                            }, cancelTokenSource.Token));
                        }
                        newData.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                new Logger(Activity, e).DisplayToast(true);
                UpdateProgressBarHide();
            }
            finally
            {
                // Runs whether the load finished, failed or returned early on cancellation. Adding
                // to the list is posted to the UI thread because the adapter reads the list there.
                Activity?.RunOnUiThread(() =>
                {
                    if (cancelTokenSource.IsCancellationRequested)
                    {
                        UpdateProgressBarHide();
                        return;
                    }

                    // AddRange appends to the list, so the list must have been cleared before this
                    // load began, which RefreshList does.
                    if (newData.Any())
                    {
                        list.AddRange(newData);
                        listAdapter.NotifyDataSetChanged();
                        newData.Clear();
                    }

                    if (refresh)
                    {
                        // Stops the swipe spinner. Every call here passes true.
                        swipeContainer.Refreshing = false;
                    }
                }
                );
                // This runs right after posting the callback, not after it has executed.
                UpdateProgressBarHide();
            }
        }

        /// <summary>
        /// When a load or pollers are still running, it cancels them, waits on a worker until all
        /// have finished, then clears and reloads on the UI thread. Otherwise it clears and reloads
        /// at once. curPosition is reset to -1 because indices change. A refresh asked for while
        /// a reload is already waiting is left to that reload, which reads the play mode then.
        /// </summary>
        protected override void RefreshList()
        {
            // The base step always runs, even when a pending reload makes this call return early.
            base.RefreshList();
            if (refreshPending)
                return;

            // Either a load still running or any live poller forces the deferred path, because
            // both hold the token about to be cancelled.
            if ((taskGetAudios != null && !taskGetAudios.IsCompleted) || ProgressBarTasks.Any())
            {
                // Cancelling the current source stops both the load and the pollers created with
                // its token.
                cancelTokenSource.Cancel();
                refreshPending = true;
                Task.Factory.StartNew(() =>
                {
                    // A new screen has no load yet. The pollers in the next loop hold the
                    // shared dictionary, so the new load must not start before they have stopped.
                    while (taskGetAudios != null && !taskGetAudios.IsCompleted)
                    {
                        Task.Delay(10).Wait();
                    }

                    while (ProgressBarTasks.Any())
                    {
                        Task.Delay(10).Wait();
                    }

                    // Reset here because the old indices refer to a list that is about to be
                    // cleared.
                    curPosition = -1;

                    Activity?.RunOnUiThread(() =>
                    {
                        refreshPending = false;
                        // Reports the number of removed rows before the new load appends, so the
                        // adapter count matches the list at every step.
                        var count = list.Count();
                        list.Clear();
                        listAdapter.NotifyItemRangeRemoved(0, count);
                        // A new source is made before the load starts, since both the load and its
                        // pollers read the field. A cancelled source would stop them at once.
                        cancelTokenSource = new CancellationTokenSource();
                        taskGetAudios = Task.Factory.StartNew(() => LoadAudiosFromCache(cancelTokenSource.Token, true));
                    }
                    );
                }
                );
                return;
            }

            // Fast path: nothing is running, so the list is cleared and reloaded at once on the
            // calling thread.
            var removed = list.Count();
            list.Clear();
            listAdapter.NotifyItemRangeRemoved(0, removed);
            curPosition = -1;
            cancelTokenSource = new CancellationTokenSource();
            taskGetAudios = Task.Factory.StartNew(() => LoadAudiosFromCache(cancelTokenSource.Token, true));
        }

        protected override void LoadAudio(int position)
        {
            base.LoadAudio(position);
            try
            {
                // Out-of-range positions, such as -1 or the index just past a removed last row,
                // are ignored after the base step.
                if (position < 0 || position >= list.Count)
                {
                    return;
                }

                var dbItem = list[position];

                // A track without a download task in progress, whose cached byte count in the item
                // differs from its content length, is handed back to SaveTrack to continue saving.
                if (!DownloadTasks.ContainsKey(dbItem.UriTrack))
                {
                    Com.Google.Android.Exoplayer2.Upstream.Cache.CacheUtil.CachingCounters cachingCounters = new Com.Google.Android.Exoplayer2.Upstream.Cache.CacheUtil.CachingCounters();
                    CacheUtil.GetCached(new DataSpec(Android.Net.Uri.Parse(dbItem.UriTrack)), mps.cacheSaved, cachingCounters);
                    if (dbItem.ContentLength != dbItem.AlreadyCachedBytes)
                    {
                        SaveTrack(dbItem);
                    }
                }

                // On this screen the player's save button shows a remove icon. Its click, wired in
                // OnViewCreated, removes the track at curPosition.
                controllerAudioPlayer.Holder.PlayerSave.SetImageResource(Resource.Drawable.ic_remove_circle_outline_blue_48dp);
                controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Visible;
                controllerAudioPlayer.SetVisibility(true);
                controllerAudioPlayer.SetTitle($"{list[position].Artist} - {list[position].Title}");
                mps.Track = dbItem;
                mediaController?.GetTransportControls().Play();

                // Set after play starts. The rebind then moves the highlight to this row.
                curPosition = position;
                listAdapter.NotifyDataSetChanged();
                return;
            }
            catch (Exception e)
            {
                new Logger(Activity, e).DisplayToast(true);
            }
        }

        /// <summary>
        /// Deletes the cached data for the track's URI, then its database row, and only then the
        /// list entry. If no row is found, the list is left as it is.
        /// </summary>
        private void RemoveAudio(int position)
        {
            try
            {
                if (position < 0 || position >= list.Count)
                {
                    return;
                }

                var curentItem = list[position];

                CacheUtil.Remove(mps.cacheSaved, curentItem.UriTrack);
                var db = new VKMusicDb.Context();
                // Looks up the row by the combined owner and id key first, then falls back to
                // matching the track URI.
                var dbItem = db.SavedAudioTracks.Where((s) => s.Id == $"{curentItem.OwnerId}_{curentItem.IdFull}").FirstOrDefault();
                if (dbItem == null)
                {
                    dbItem = db.SavedAudioTracks.Where((s) => s.UriTrack == curentItem.UriTrack).FirstOrDefault();
                }

                if (dbItem != null)
                {
                    db.Remove(dbItem);
                    db.SaveChanges();

                    list.Remove(curentItem);
                    listAdapter.NotifyItemRemoved(position);

                    // Removing the current track steps curPosition back one. If playback is
                    // running, it then loads curPosition + 1, which is the track that moved into
                    // the removed slot. For example, removing index 3 while it plays sets
                    // curPosition to 2 and plays the new index 3. Removing the last row makes that
                    // index out of range, so LoadAudio does nothing.
                    if (curPosition == position)
                    {
                        --curPosition;
                        if (mediaController.PlaybackState?.State == Android.Support.V4.Media.Session.PlaybackStateCompat.StatePlaying)
                        {
                            if (curPosition < 0)
                            {
                                curPosition = -1;
                                controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
                            }
                            LoadAudio(curPosition + 1);
                        }
                    }
                    else if (position < curPosition)
                    {
                        curPosition--;
                    }
                }
            }
            catch (Exception e)
            {
                new Logger(Activity, e).DisplayToast(true);
            }
        }

        public static SavedAudioFragment newInstance(string access_token, string secret, string id_user)
        {
            SavedAudioFragment fragment = new SavedAudioFragment();
            return fragment;
        }

        /// <summary>
        /// Because the instance is retained, the list and adapter survive a configuration change.
        /// OnViewCreated therefore reloads only when the list is empty.
        /// </summary>
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Retain this fragment across configuration changes.
            this.RetainInstance = true;

            // Support menu ckick
            this.HasOptionsMenu = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.play_audio_fragment_list_layout, container, false);
            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The refresh container and the list are looked up in the activity's view tree, not in
            // the inflated view.
            swipeContainer = Activity.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeContainer);
            swipeContainer.Refresh += delegate (object s, System.EventArgs args)
            {
                RefreshList();
            };

            // The player controller is expected to be registered under its type name. Its save
            // button stays hidden until a track plays.
            controllerAudioPlayer = (ControllerAudioPlayer)FragmentManager.FindFragmentByTag(typeof(ControllerAudioPlayer).Name);
            controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
            controllerAudioPlayer.Holder.PlayerSave.SetOnClickListener(new OnClickListener() { OnClickImpl = (v) => RemoveAudio(curPosition) });

            // Recycler view start
            listView = Activity.FindViewById<RecyclerView>(Resource.Id.playAudioList);
            listView.HasFixedSize = true;

            layoutManager = new LinearLayoutManager(Activity);
            listView.SetLayoutManager(layoutManager);

            // Click and ClickMore are read when each holder is built, which happens after this
            // method has attached the handlers below. A handler attached after a holder exists
            // would not reach that holder.
            listAdapter = new ArrayAdapter(list)
            {
                OnCreateViewHolderImpl = (parent, viewType) => new ViewHolder(LayoutInflater.From(Activity).Inflate(Resource.Layout.play_audio_list_item, parent, false),
                listAdapter.Click, listAdapter.ClickMore),

                OnBindViewHolderImpl = (holder, position) =>
                {
                    try
                    {
                        var curItem = list[position];

                        // Play background 
                        if (position == curPosition)
                        {
                            holder.ItemView.SetBackgroundColor(new Color(ContextCompat.GetColor(Activity, Resource.Color.colorAccent)));
                        }
                        else
                        {
                            holder.ItemView.SetBackgroundColor(Color.Argb(0, 0, 0, 0));
                        }

                        holder.Title.Text = curItem.Title;
                        holder.Artist.Text = curItem.Artist;
                        // Duration is seconds stored as text. For example, 185 gives m = 3 and s =
                        // 5, shown as 3:05. Text that does not parse lands in the catch and shows
                        // a toast.
                        int length = int.Parse(curItem.Duration);
                        int m = length / 60;
                        int s = length % 60;
                        holder.Duration.Text = m + ":" + ((s.ToString().Length == 1) ? "0" + s : s.ToString());
                        holder.Icon.SetImageBitmap(curItem.Icon);
                        if (curItem.SaveState != SaveStates.Saved)
                        {
                            holder.ProgressBar.Max = ((int)curItem.ContentLength / 1024);
                            holder.ProgressBar.Progress = ((int)curItem.AlreadyCachedBytes / 1024);
                            holder.ProgressBar.Invalidate();
                            holder.ProgressBar.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            holder.ProgressBar.Visibility = ViewStates.Gone;
                        }

                        // Points the item at this row's bar so its poller can update it. A
                        // recycled bar keeps the last item that was bound to it.
                        curItem.ProgressBar = holder.ProgressBar;
                    }
                    catch (Exception e)
                    {
                        new Logger(Activity, e).DisplayToast(true);
                    }
                }
            };

            listView.SetAdapter(listAdapter);

            listAdapter.Click += (position) =>
            {
                LoadAudio(position);
            };

            // Builds a popup per tap. The item is captured when the menu opens, while removal goes
            // by position.
            listAdapter.ClickMore += (position, v) =>
            {
                Android.Support.V7.Widget.PopupMenu menu = new Android.Support.V7.Widget.PopupMenu(Activity, v);
                menu.Inflate(Resource.Menu.menu_save_popup);
                var curentItem = list[position];
                menu.SetOnMenuItemClickListener(new OnMenuItemClickListener()
                {
                    OnMenuItemClickImpl = (item) =>
                    {
                        switch (item.ItemId)
                        {
                            case Resource.Id.itemSaveToMemory:
                                SaveToMemoryCheck(curentItem);
                                return true;
                            case Resource.Id.itemRemove:
                                RemoveAudio(position);
                                return true;
                        }
                        return false;
                    }
                });

                // Shows the popup through MenuPopupHelper so the icons declared in the menu
                // resource are displayed.
                MenuPopupHelper menuHelper = new MenuPopupHelper(this.Context, (MenuBuilder)menu.Menu, v);
                menuHelper.SetForceShowIcon(true);
                menuHelper.Show();
            };

            if (listAdapter.ItemCount == 0)
            {
                this.RefreshList();
            }
        }

        public override void OnResume()
        {
            base.OnResume();

            // Marks the downloaded-audio entry in the navigation drawer and copies its title into
            // the action bar.
            var menu = Activity.FindViewById<NavigationView>(Resource.Id.nav_view).Menu;
            var currItem = menu.FindItem(Resource.Id.DownloadedAudios);
            currItem.SetChecked(true);
            (Activity as AppCompatActivity).SupportActionBar.TitleFormatted = currItem.TitleFormatted;
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.menu_saved_options, menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                // Toggles between the two play modes, swaps the icon to match, and reloads so the
                // new order takes effect.
                case Resource.Id.itemPlayModeShuffle:
                    if (playMode == PlayMode.Repeat)
                    {
                        playMode = PlayMode.Shuffle;
                        item.SetIcon(Resource.Drawable.ic_my_library_music_black_24dp);
                    }
                    else if (playMode == PlayMode.Shuffle)
                    {
                        playMode = PlayMode.Repeat;
                        item.SetIcon(Resource.Drawable.ic_repeat_black_24dp);
                    }
                    RefreshList();
                    break;

                default:
                    return base.OnOptionsItemSelected(item);
            }

            return true;
        }

        public override void OnStop()
        {
            base.OnStop();

            // Cancel earlier tasks
            if (taskGetAudios != null && !taskGetAudios.IsCompleted)
            {
                cancelTokenSource.Cancel();
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
