/*
 * Shows the user's tracks from the VK API in a RecyclerView, a page of 100 at a time, and plays a
 * tapped track through the shared player controller. Loads run as tasks on worker threads, each
 * with a cancellation token. Each load appends its rows on the UI thread and advances offsetAudio.
 * RefreshList cancels the running load, waits for it to end, then clears the list and starts again
 * from offset 0. Every fetched track gets a row in the local VKMusicDb. LoadAudio then updates
 * that row's play data and marks the playing row through curPosition, which Bind and the save
 * button also read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;
using Square.OkHttp3;
using VkApi;
using vkmusic.Helpers;
using vkmusic.helpers;

namespace vkmusic.Fragments.Audios
{
    /// <summary>
    /// The signed-in user's own tracks, paged on scroll; a tap plays the track.
    /// </summary>
    public class MyAudiosFragment : ListAudioFragment
    {
        /// <summary>
        /// The same list instance is handed to the adapter, so its ItemCount always follows this
        /// list.
        /// </summary>
        private List<AudioItem> list = new List<AudioItem>();
        private ArrayAdapter listAdapter;
        private LinearLayoutManager layoutManager;
        /// <summary>
        /// The last started load, used by the scroll listener to avoid starting a second one and by
        /// RefreshList to wait for it.
        /// </summary>
        private Task taskGetAudios;
        /// <summary>
        /// Count of tracks already fetched, sent as the API offset; after one full page of 100 it
        /// is 100, so the next request starts at the 101st track.
        /// </summary>
        private int offsetAudio;

        public static MyAudiosFragment newInstance(string access_token, string secret, string id_user)
        {
            // The same three keys are written by OnSaveInstanceState and read back by OnCreate.
            var arguments = new Bundle();
            arguments.PutString("access_token", access_token);
            arguments.PutString("secret", secret);
            arguments.PutString("id_user", id_user);
            return new MyAudiosFragment { Arguments = arguments };
        }

        /// <summary>Runs on a worker thread; the list and adapter change only on the UI thread.</summary>
        private void GetMyAudios(CancellationToken cancellationToken, bool refresh)
        {
            // The progress bar is shown here and hidden in the finally block, whichever way the
            // load ends.
            UpdateProgressBarShow();
            var newData = new List<AudioItem>();
            try
            {
                // Requests up to 100 tracks of idUser from offsetAudio.
                var audios = api.GetAudio(idUser, "", false, 100, offsetAudio);
                var db = new VKMusicDb.Context();
                foreach (JObject audio in audios)
                {
                    // A refresh cancels this token; returning skips the rest of the page, and the
                    // UI callback below then drops what was gathered.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    // The track URL is stored with its query string removed.
                    var item = new AudioItem
                    {
                        Artist = audio["artist"].ToString(),
                        Title = audio["title"].ToString(),
                        UriTrack = Android.Net.Uri.Parse(audio["url"].ToString()).BuildUpon().ClearQuery().Build().ToString(),
                        Duration = audio["duration"].ToString(),
                        OwnerId = audio["owner_id"].ToString(),
                        Id = audio["id"].ToString(),
                    };
                    // Joins owner and track id, e.g. owner_id 12 and id 34 give "12_34"; this is
                    // the key used in both database tables.
                    item.IdFull = $"{item.OwnerId}_{item.Id}";
                    if (audio["album"]?["thumb"] != null)
                        item.UriIcon = audio["album"]["thumb"]["photo_135"].ToString();
                    // Each track gets a database row the first time it is seen, so LoadAudio can
                    // later look it up by IdFull.
                    if (db.Audios.Find(item.IdFull) == null)
                    {
                        db.Audios.Add(new VKMusicDb.Audio { Id = item.IdFull, UriTrack = item.UriTrack });
                        db.SaveChanges();
                    }
                    item.IsSaved = db.SavedAudioTracks.Any(s => s.Id == item.IdFull);
                    newData.Add(item);
                }
            }
            catch (Api.UserAuthFailedException)
            {
                // An auth failure opens the login screen, using the request code from Activities.
                StartActivityForResult(new Intent(Activity, typeof(LoginActivity)), (int)Activities.LoginActivityId);
            }
            catch (Exception ex)
            {
                new Logger(Activity, ex).DisplayToast(true);
            }
            finally
            {
                // Activity is null once the fragment is detached, and then nothing is appended.
                Activity?.RunOnUiThread(() =>
                {
                    UpdateProgressBarHide();
                    // Rows of a load that was cancelled are dropped, so a refresh cannot show
                    // pages from before it.
                    if (cancellationToken.IsCancellationRequested)
                        return;
                    var oldCount = list.Count;
                    list.AddRange(newData);
                    // Only the new range is announced, so the rows already on screen are not
                    // rebound.
                    listAdapter.NotifyItemRangeInserted(oldCount, newData.Count);
                    // Only a load started by RefreshList ends the swipe spinner.
                    if (refresh)
                        swipeContainer.Refreshing = false;
                });
                // The offset grows by the number of rows read.
                offsetAudio += newData.Count;
            }
        }

        /// <summary>
        /// Runs on a swipe and once when the view is created.
        /// </summary>
        protected override void RefreshList()
        {
            base.RefreshList();
            // Stops the running load before it is waited on below.
            cancelTokenSource.Cancel();
            var previous = taskGetAudios;
            // The list is cleared only after a running load has stopped, so it cannot append to
            // the cleared list.
            Task.Factory.StartNew(() =>
            {
                previous?.Wait();
                Activity?.RunOnUiThread(() =>
                {
                    var count = list.Count;
                    list.Clear();
                    listAdapter.NotifyItemRangeRemoved(0, count);
                    // Paging restarts from the first track and no row stays highlighted.
                    offsetAudio = 0;
                    curPosition = -1;
                    // A new token source is needed because the old one is cancelled, and loads
                    // started by scrolling read cancelTokenSource.Token.
                    cancelTokenSource = new CancellationTokenSource();
                    var token = cancelTokenSource.Token;
                    taskGetAudios = Task.Factory.StartNew(() => GetMyAudios(token, true));
                });
            });
        }

        /// <summary>Plays the row's track, adding the time played of the previous one to its total.</summary>
        protected override void LoadAudio(int position)
        {
            base.LoadAudio(position);
            try
            {
                // AdapterPosition is -1 when a row is tapped while the adapter is changing, and
                // the list may have been cleared by a refresh.
                if (position < 0 || position >= list.Count)
                    return;
                var db = new VKMusicDb.Context();
                // The time played goes to the track the player holds, whichever rows a refresh or
                // another screen has shown since.
                if (mps.IsPlaying())
                {
                    var lastTrack = db.Audios.Find(mps.Track.IdFull);
                    if (lastTrack != null)
                    {
                        // GetCurrentPosition is added to the stored total of the playing track
                        // before the new track replaces it.
                        lastTrack.TotalPlayback += mps.GetCurrentPosition();
                        db.SaveChanges();
                    }
                }
                var item = list[position];
                // The player's save button is hidden for tracks already saved and shown with the
                // save icon otherwise.
                if (item.IsSaved)
                    controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
                else
                {
                    controllerAudioPlayer.Holder.PlayerSave.SetImageResource(Resource.Drawable.ic_save_24);
                    controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Visible;
                }
                // GetMyAudios added a row for every listed track, so the lookup by IdFull finds
                // the row for this item.
                var track = db.Audios.Find(item.IdFull);
                track.IsPlay = true;
                track.LastPlay = DateTime.Now;
                db.SaveChanges();
                controllerAudioPlayer.SetVisibility(true);
                controllerAudioPlayer.SetTitle(item.Artist + " - " + item.Title);
                mps.Track = item;
                mediaController?.GetTransportControls().Play();
                // curPosition is set before the rebind so Bind highlights the new row and the save
                // button acts on it.
                curPosition = position;
                listAdapter.NotifyDataSetChanged();
            }
            catch (Exception ex)
            {
                new Logger(Activity, ex).DisplayToast(true);
            }
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The fragment instance survives configuration changes, so its list and running tasks
            // are kept.
            RetainInstance = true;
            // Saved state takes precedence over the creation arguments; both hold the same three
            // keys.
            var data = savedInstanceState ?? Arguments;
            access_token = data.GetString("access_token");
            secret = data.GetString("secret");
            idUser = data.GetString("id_user");
            api = new Api(access_token, secret, ExUserAgent.Generate());
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_my_audios, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // The views are looked up on the activity, not on the inflated view.
            swipeContainer = Activity.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeMyAudiosContainer);
            swipeContainer.Refresh += (s, args) => RefreshList();

            controllerAudioPlayer = (ControllerAudioPlayer)FragmentManager.FindFragmentByTag(typeof(ControllerAudioPlayer).Name);
            // The save button stays hidden until a track is played.
            controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
            controllerAudioPlayer.Holder.PlayerSave.SetOnClickListener(new ListnerHelper.OnClickListener
            {
                OnClickImpl = v =>
                {
                    // Nothing is saved when no row is current or a refresh has cleared the list.
                    if (curPosition < 0 || curPosition >= list.Count)
                        return;
                    list[curPosition].IsSaved = true;
                    listAdapter.NotifyItemChanged(curPosition);
                    SaveTrack(list[curPosition]);
                }
            });

            listView = Activity.FindViewById<RecyclerView>(Resource.Id.rvMyAudios);
            listView.HasFixedSize = true;
            layoutManager = new LinearLayoutManager(Activity);
            listView.SetLayoutManager(layoutManager);
            // The adapter delegates row creation and binding to these lambdas; a tap on a row
            // calls LoadAudio with its adapter position.
            listAdapter = new ArrayAdapter(list)
            {
                OnCreateViewHolderImpl = parent => new ViewHolder(LayoutInflater.From(Activity).Inflate(Resource.Layout.item_audio, parent, false), position => LoadAudio(position)),
                OnBindViewHolderImpl = (holder, position) => Bind(holder, list[position], position)
            };
            listView.SetAdapter(listAdapter);
            listView.AddOnScrollListener(new ListnerHelper.OnScrollListener
            {
                OnScrolledImpl = (recyclerView, dx, dy) =>
                {
                    // The next page starts once the last visible row is within visibleThreshold of the end.
                    if (layoutManager.ItemCount <= layoutManager.FindLastVisibleItemPosition() + visibleThreshold
                        && (taskGetAudios == null || taskGetAudios.IsCompleted))
                    {
                        // The token is read now, so a later refresh cancels this load.
                        var token = cancelTokenSource.Token;
                        taskGetAudios = Task.Factory.StartNew(() => GetMyAudios(token, false));
                    }
                }
            });
            // api is set in OnCreate, so the first page loads as soon as the view exists.
            if (api != null)
                RefreshList();
        }

        private void Bind(ViewHolder holder, AudioItem item, int position)
        {
            // The playing row gets the accent colour; every other row is made transparent, since
            // recycled views keep their old background.
            holder.ItemView.SetBackgroundColor(position == curPosition
                ? new Color(ContextCompat.GetColor(Activity, Resource.Color.colorAccent))
                : Color.Argb(0, 0, 0, 0));
            holder.Title.Text = item.Title;
            holder.Artist.Text = item.Artist;
            int duration = int.Parse(item.Duration);
            // Duration is in seconds: 245 shows as "4:05", with seconds padded to two digits.
            holder.Duration.Text = $"{duration / 60}:{duration % 60:00}";
            holder.Saved.Visibility = item.IsSaved ? ViewStates.Visible : ViewStates.Gone;
            // A cached bitmap is shown at once; otherwise the app icon fills in and cached is
            // null.
            item.Icon = imgCash.TryGetValue(item.UriIcon, out var cached) ? cached : imgCash["ic_launcher"];
            holder.Icon.SetImageBitmap(item.Icon);
            // No request is made when there is no icon URL or the icon is already cached.
            if (item.UriIcon.Length == 0 || cached != null)
                return;
            // The download runs on OkHttp's threads; failures of the call itself are ignored,
            // leaving the placeholder.
            httpClient.NewCall(new Request.Builder().Url(item.UriIcon).Build()).Enqueue((call, response) =>
            {
                try
                {
                    // The image is decoded and given corners of radius 10 off the UI thread.
                    var icon = BitmapHelper.GetRoundedCornerBitmap(BitmapFactory.DecodeStream(response.Body().ByteStream()), 10);
                    Activity?.RunOnUiThread(() =>
                    {
                        // The cache and the view change on the UI thread; the holder is found
                        // again by position, and a row scrolled off screen has none, so only the
                        // cache is set.
                        imgCash[item.UriIcon] = item.Icon = icon;
                        ((ViewHolder)listView.FindViewHolderForAdapterPosition(position))?.Icon.SetImageBitmap(icon);
                    });
                }
                catch (Exception ex)
                {
                    new Logger(Activity, ex).DisplayToast(true);
                }
                finally
                {
                    // The response body is closed whether decoding succeeded or not.
                    response.Body().Close();
                }
            }, (call, e) => { });
        }

        public override void OnResume()
        {
            base.OnResume();
            // Marks this screen in the navigation drawer and uses the menu item's title for the
            // action bar.
            var item = ((NavigationView)Activity.FindViewById(Resource.Id.nav_view)).Menu.FindItem(Resource.Id.MyAudios);
            item.SetChecked(true);
            ((AppCompatActivity)Activity).SupportActionBar.TitleFormatted = item.TitleFormatted;
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            // These keys let OnCreate rebuild the API client after the process is recreated.
            outState.PutString("access_token", access_token);
            outState.PutString("secret", secret);
            outState.PutString("id_user", idUser);
            base.OnSaveInstanceState(outState);
        }

        private class ViewHolder : RecyclerView.ViewHolder
        {
            public ImageView Icon;
            public TextView Title;
            public TextView Artist;
            public TextView Duration;
            public ImageView Saved;

            public ViewHolder(View itemView, Action<int> click) : base(itemView)
            {
                // The position is read at click time, so it matches the row's current place in the
                // adapter.
                itemView.Click += (sender, e) => click(AdapterPosition);
                Icon = itemView.FindViewById<ImageView>(Resource.Id.iv_extra);
                Title = itemView.FindViewById<TextView>(Resource.Id.tv_title);
                Artist = itemView.FindViewById<TextView>(Resource.Id.tv_artist);
                Duration = itemView.FindViewById<TextView>(Resource.Id.tv_duration);
                Saved = itemView.FindViewById<ImageView>(Resource.Id.account_downloaded);
                // The row layout's extra menu button is not used on this screen.
                itemView.FindViewById(Resource.Id.open_more).Visibility = ViewStates.Gone;
            }
        }

        private class AudioItem : MusicRepository.Track
        {
            /// <summary>
            /// API id of the track, combined with OwnerId into IdFull.
            /// </summary>
            public string Id = "";
            public string OwnerId = "";
            /// <summary>
            /// True when the database lists the track among saved tracks, or after the save button
            /// is pressed.
            /// </summary>
            public bool IsSaved;
        }

        private class ArrayAdapter : RecyclerView.Adapter
        {
            public Action<ViewHolder, int> OnBindViewHolderImpl;
            public Func<ViewGroup, RecyclerView.ViewHolder> OnCreateViewHolderImpl;
            /// <summary>
            /// The fragment's own list, so changes made there are seen here without copying.
            /// </summary>
            private List<AudioItem> list;

            public ArrayAdapter(List<AudioItem> list)
            {
                this.list = list;
            }

            public override int ItemCount => list.Count;

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) => OnBindViewHolderImpl((ViewHolder)holder, position);

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType) => OnCreateViewHolderImpl(parent);
        }
    }
}
