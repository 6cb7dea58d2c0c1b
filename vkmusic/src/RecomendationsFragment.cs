/*
 * Shows a scrolling list of recommended tracks that are fetched from the api in pages of up to
 * 1000 on background tasks. Each page is checked against the local database, then appended on the
 * UI thread to a list that the fragment and its RecyclerView adapter share. OnCreate builds the
 * api from the arguments or the saved state. OnViewCreated then wires the views and starts the
 * first load, and scrolling near the end starts further loads. Tapping a row plays it through the
 * player and records the play in the database. The fields offsetAudio, taskGetAudios and
 * curPosition tie loading, refreshing and playback together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Graphics;
using Android.Widget;
using vkmusic.helpers;
using vkmusic.Fragments.Audios;
using Android.Support.V4.Content;
using Android.Support.V7.View.Menu;
using Android.Support.V7.App;
using VkApi;
using Android.Net;
using vkmusic.Helpers;
using Logger = vkmusic.Logger;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Square.OkHttp3;
using Java.IO;

namespace vkmusic
{
    public class RecomendationsFragment : ListAudioFragment
    {

        //объявление
        private List<AudioItem> list = new List<AudioItem>();
        private ArrayAdapter listAdapter;
        private LinearLayoutManager layoutManager;
        /// <summary>
        /// The background load that is running or last ran. Scrolling starts a new load only when
        /// this is null or completed, and RefreshList waits for it to finish.
        /// </summary>
        private Task taskGetAudios;
        /// <summary>
        /// Number of recommendations received so far, sent as the offset of the next request. After
        /// a first page of 1000 items the next request starts at 1000. RefreshList sets it back to
        /// 0.
        /// </summary>
        private int offsetAudio;
        private int playPosition;

        LayoutInflater inflater;

        //получить аудио
        private void GetRecomendationsAudio(bool refresh)
        {
            // Page size asked of the api per request.
            var count = 1000;
            UpdateProgressBarShow();
            var newData = new List<AudioItem>();
            try
            {
                var json = api.GetRecommendations(count, offsetAudio);
                // An empty page ends the load early. The finally block still runs, so a refresh
                // spinner is cleared and the offset grows by zero.
                if (json.Count == 0)
                {
                    UpdateProgressBarHide();
                    return;
                }
                // One database context serves the whole page and is disposed when the method
                // returns.
                using var db = new VKMusicDb.Context();
                foreach (JObject post in json)
                {

                    Android.Net.Uri uri = Android.Net.Uri.Parse(post["url"].ToString());
                    // The stored track URI keeps everything but the query string.
                    uri = uri.BuildUpon().ClearQuery().Build();
                    var item = new AudioItem
                    {
                        Artist = post["artist"].ToString(),
                        Title = post["title"].ToString(),
                        UriTrack = uri.ToString(),
                        Duration = post["duration"].ToString(),
                        OwnerId = post["owner_id"].ToString(),
                        Id = post["id"].ToString(),
                    };
                    // Composite key of owner and track id, so owner 5 and id 7 give "5_7". The
                    // Audios and SavedAudioTracks lookups use it, and LoadAudio compares it with
                    // the player's current track.
                    item.IdFull = $"{item.OwnerId}_{item.Id}";
                    // The album and its thumbnail are optional. Without them the item keeps the
                    // UriIcon value it started with.
                    if (post.ContainsKey("album"))
                    {
                        JObject jAlbum = post["album"] as JObject;
                        if (jAlbum.ContainsKey("thumb"))
                            item.UriIcon = jAlbum["thumb"]["photo_135"].ToString();
                    }
                    // A row that already exists marks the track as seen before and copies its
                    // played flag. Otherwise a row with zero playback is inserted and saved at
                    // once, so LoadAudio can later find a row for every listed track.
                    var trackDb = db.Audios.Where(x => x.Id == item.IdFull).FirstOrDefault();
                    if (trackDb != null)
                    {
                        item.IsView = true;
                        item.IsPlay = trackDb.IsPlay;
                    }
                    else
                    {
                        trackDb = new VKMusicDb.Audio()
                        {
                            Id = item.IdFull,
                            UriTrack = item.UriTrack,
                            IsPlay = false,
                            TotalPlayback = 0
                        };
                        db.Audios.Add(trackDb);
                        db.SaveChanges();
                    }
                    if (db.SavedAudioTracks.Where(x => x.Id == item.IdFull).FirstOrDefault() != null)
                    {
                        item.IsSaved = true;
                    }
                    newData.Add(item);
                }

            }
            catch (Api.UserAuthFailedException ex)
            {
                Intent loginActivity = new Intent(Activity, typeof(LoginActivity));
                StartActivityForResult(loginActivity, (int)Activities.LoginActivityId);
            }
            catch (System.Exception ex)
            {
                new Logger(Activity, ex).DisplayToast(true);
                UpdateProgressBarHide();
            }
            finally
            {
                // The list and adapter are only touched on the UI thread. When the fragment has no
                // activity, this block is skipped.
                Activity?.RunOnUiThread(() =>
                {
                    UpdateProgressBarHide();
                    if (newData.Any())
                    {
                        var oldCount = list.Count;
                        list.AddRange(newData);
                        if (list.Count == 0)
                        {
                            listAdapter.NotifyDataSetChanged();
                        }
                        else
                        {
                            // Only the new range is announced. With 20 rows already shown and a
                            // page of 1000, the rows at 20 through 1019 are inserted.
                            listAdapter.NotifyItemRangeInserted(oldCount, newData.Count);
                        }
                    }
                    if (refresh)
                        swipeContainer.Refreshing = false;
                });
                // Runs on the worker thread after the UI block has been posted, so the next
                // scroll-triggered request asks for the following page.
                offsetAudio += newData.Count;
                UpdateProgressBarHide();
            }
        }

        /// <summary>
        /// Clears the list and restarts loading from offset 0. If a load is still running, a helper
        /// task polls every 10 ms until it completes. The running load adds to offsetAudio and
        /// posts its rows in its finally block, so resetting after it completes keeps that page out
        /// of the fresh list: the clear is posted to the UI thread after the rows were.
        /// </summary>
        protected override void RefreshList()
        {
            base.RefreshList();
            if (taskGetAudios != null && !taskGetAudios.IsCompleted)
            {
                Task.Factory.StartNew(() =>
                {
                    while (!taskGetAudios.IsCompleted) { Task.Delay(10).Wait(); }
                    offsetAudio = 0;
                    // A curPosition of -1 means no row is highlighted and the save button click
                    // does nothing.
                    curPosition = -1;
                    playPosition = 0;
                    Activity?.RunOnUiThread(() =>
                    {
                        // The count is taken before Clear so the adapter can be told how many rows
                        // went away.
                        var count = list.Count();
                        list.Clear();
                        listAdapter.NotifyItemRangeRemoved(0, count);
                        cancelTokenSource = new CancellationTokenSource();
                        taskGetAudios = Task.Factory.StartNew(() =>
                        {
                            GetRecomendationsAudio(true);
                        });
                    });
                });
            }
            else
            {
                var count = list.Count();
                list.Clear();
                listAdapter.NotifyItemRangeRemoved(0, count);
                offsetAudio = 0;
                curPosition = -1;
                playPosition = 0;

                cancelTokenSource = new CancellationTokenSource();
                taskGetAudios = Task.Factory.StartNew(() =>
                {
                    GetRecomendationsAudio(true);
                });
            }

        }

        /// <summary>
        /// Plays the row at position. It first adds the running track's playback, then updates the
        /// save button, marks the new track as played in the database and hands it to the player.
        /// </summary>
        protected override void LoadAudio(int position)
        {
            base.LoadAudio(position);
            try
            {
                if (position < 0 || list.Count == 0 || position > list.Count)
                    return;
                using var db = new VKMusicDb.Context();
                // When something is playing, the seconds-played total of the track the player
                // holds is increased by the player's current position before switching; a refresh
                // or another screen may have changed the rows since it started. A track that no
                // list has recorded has no total.
                if (mps.IsPlaying())
                {
                    var lastItem = mps.Track;
                    var lastTrack = db.Audios.Where(a => a.Id == lastItem.IdFull).FirstOrDefault();
                    if (lastTrack != null)
                    {
                        lastTrack.TotalPlayback += mps.GetCurrentPosition();
                        db.Entry(lastTrack).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                        db.SaveChanges();
                    }
                }
                // Any exception from here on, including an index past the end, is reported as a
                // toast by the catch below.
                AudioItem item = list[position];
                //иконка
                var itemDb = db.SavedAudioTracks.Where(s => s.Id == item.IdFull).FirstOrDefault();
                if (itemDb != null)
                    controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
                else
                {
                    controllerAudioPlayer.Holder.PlayerSave.SetImageResource(Resource.Drawable.ic_save_24);
                    controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Visible;
                }
                //воспроизведение
                item.IsPlay = true;
                // The row is expected to exist, because GetRecomendationsAudio inserts one for
                // every track it lists.
                var trackdb = db.Audios.Where(x => x.Id == item.IdFull).FirstOrDefault();
                trackdb.IsPlay = true;
                trackdb.LastPlay = DateTime.Now;
                db.Attach(trackdb).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                db.SaveChanges();
                controllerAudioPlayer.SetVisibility(true);
                controllerAudioPlayer.SetTitle(list[position].Artist + " - " + list[position].Title);
                // The player's track is set before Play is sent, so the transport controls start
                // the newly chosen item.
                mps.Track = item;
                mediaController?.GetTransportControls().Play();
                // Moving curPosition and then rebinding every row moves the highlight to the new
                // row.
                curPosition = position;
                listAdapter.NotifyDataSetChanged();
            }
            catch (System.Exception ex)
            {
                new Logger(Activity, ex).DisplayToast(true);
            }
        }

        /// <summary>
        /// Puts the credentials into the fragment's arguments bundle. OnCreate reads them back
        /// under the same keys that OnSaveInstanceState writes.
        /// </summary>
        public static RecomendationsFragment newInstance(string access_token, string secret, string id_user)
        {
            var fragment = new RecomendationsFragment();
            {
                Bundle arguments = new Bundle();
                arguments.PutString("access_token", access_token);
                arguments.PutString("secret", secret);
                arguments.PutString("id_user", id_user);
                fragment.Arguments = arguments;
            }
            return fragment;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            inflater = (LayoutInflater)Activity.GetSystemService(Context.LayoutInflaterService);
            // A retained instance keeps the list across configuration changes. OnViewCreated then
            // skips the initial reload because the list is not empty.
            RetainInstance = true;
            HasOptionsMenu = true;
            // Saved state is preferred over the original arguments. Both use the same three keys.
            var data = savedInstanceState != null ? savedInstanceState : Arguments;
            access_token = data.GetString("access_token");
            secret = data.GetString("secret");
            idUser = data.GetString("id_user");
            UserAgent userAgent = ExUserAgent.Generate();
            api = new Api(access_token, secret, userAgent);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_recomendations, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            //деклар
            swipeContainer = Activity.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRecomendationsContainer);
            swipeContainer.Refresh += (s, args) =>
            {
                RefreshList();
            };
            controllerAudioPlayer = (ControllerAudioPlayer)FragmentManager.FindFragmentByTag(typeof(ControllerAudioPlayer).Name);
            // The save button stays hidden until LoadAudio decides whether the current track can
            // be saved.
            controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
            controllerAudioPlayer.Holder.PlayerSave.SetOnClickListener(new ListnerHelper.OnClickListener()
            {
                OnClickImpl = (v) =>
                {
                    // Guards against a missing or stale selection, such as the -1 set by
                    // RefreshList.
                    if (curPosition < 0 || curPosition >= list.Count)
                        return;
                    var item = list[curPosition];
                    item.IsSaved = true;
                    listAdapter.NotifyItemChanged(curPosition);
                    SaveTrack(item);
                }
            });
            listView = Activity.FindViewById<RecyclerView>(Resource.Id.rvRecomendations);
            listView.HasFixedSize = true;
            layoutManager = new LinearLayoutManager(Activity);
            listView.NestedScrollingEnabled = false;
            listView.SetLayoutManager(layoutManager);
            listAdapter = new ArrayAdapter(list)
            {
                OnCreateViewHolderImpl = (ViewGroup parent, ViewType viewType) =>
                {
                    // Click and ClickMore are passed as delegate values when each holder is built.
                    // Holders are created in a later layout pass, after the handlers below have
                    // been attached in this method.
                    return new ViewHolder(LayoutInflater.From(Activity).Inflate(Resource.Layout.item_audio, parent, false), listAdapter.Click, listAdapter.ClickMore);
                },
                OnBindViewHolderImpl = (ViewHolder holder, int position) =>
                {
                    try
                    {
                        var item = list[position];
                        // The row being played gets the accent colour. Every other row is reset to
                        // transparent, because holders are reused.
                        if (position == curPosition)
                            holder.ItemView.SetBackgroundColor(new Android.Graphics.Color(ContextCompat.GetColor(Activity, Resource.Color.colorAccent)));
                        else
                            holder.ItemView.SetBackgroundColor(Android.Graphics.Color.Argb(0, 0, 0, 0));

                        holder.Title.Text = item.Title;
                        holder.Artist.Text = item.Artist;
                        // Duration is whole seconds in text. 185 gives 3 minutes and 5 seconds,
                        // shown as "3:05" with the seconds padded to two digits.
                        int dur = int.Parse(item.Duration);
                        int mins = dur / 60;
                        int secs = dur % 60;
                        holder.Duration.Text = $"{mins}:{(secs.ToString().Length == 1 ? "0" + secs : secs.ToString())}";
                        if (item.UriTrack.Equals(""))
                        {
                            holder.State.SetImageResource(Resource.Drawable.ic_lock_24);
                            holder.State.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            holder.State.Visibility = ViewStates.Gone;
                        }


                        // Icons are cached by URL. On a miss, the placeholder stored under
                        // "ic_launcher" is shown while the image downloads. The bitmap is then
                        // decoded, given rounded corners of radius 10, cached under a lock, and
                        // set on whichever holder is showing that position at that moment. A
                        // failed request leaves the placeholder.
                        if (!item.UriIcon.Equals(""))
                        {
                            //скачать иконку и добавить в кеш
                            if (!imgCash.ContainsKey(item.UriIcon))
                            {
                                item.Icon = imgCash["ic_launcher"];
                                holder.Icon.SetImageBitmap(item.Icon);
                                var request = new Request.Builder().Url(item.UriIcon).Build();
                                httpClient.NewCall(request).Enqueue(
                                    (ICall call, Response response) =>
                                    {
                                        try
                                        {
                                            item.Icon = BitmapFactory.DecodeStream(response.Body().ByteStream());
                                            item.Icon = BitmapHelper.GetRoundedCornerBitmap(item.Icon, 10);
                                            var url = item.UriIcon;
                                            lock (this)
                                            {
                                                if (!imgCash.ContainsKey(url))
                                                {
                                                    imgCash.Add(url, item.Icon);
                                                }
                                            }
                                            Activity?.RunOnUiThread(() =>
                                            {
                                                // The holder bound earlier may have been recycled,
                                                // so the holder is looked up again by position.
                                                // Nothing is drawn if that row is off screen.
                                                var viewHolder = (ViewHolder)listView.FindViewHolderForAdapterPosition(position);
                                                if (viewHolder != null)
                                                {
                                                    viewHolder.Icon.SetImageBitmap(item.Icon);
                                                }
                                            });
                                        }
                                        catch (System.Exception ex)
                                        {
                                            new Logger(Activity, ex).DisplayToast(true);
                                        }
                                        finally
                                        {
                                            // The response body is closed even when decoding or
                                            // caching throws.
                                            response.Body().Close();
                                        }
                                    },
                                    (ICall call, IOException e) =>
                                    {
                                    }
                                );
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

                        // Rows seen before and not played show no state icon. A new row shows the
                        // recent icon. A played row shows the play icon, which wins when both
                        // apply because it is set last.
                        if (item.IsView && !item.IsPlay)
                        {
                            holder.State.Visibility = ViewStates.Gone;
                        }
                        else
                        {
                            holder.State.Visibility = ViewStates.Visible;
                            if (!item.IsView)
                                holder.State.SetImageResource(Resource.Drawable.ic_recent_24);
                            if (item.IsPlay)
                                holder.State.SetImageResource(Resource.Drawable.ic_play_24);
                        }

                        if (item.IsSaved)
                        {
                            holder.Saved.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            holder.Saved.Visibility = ViewStates.Gone;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        new Logger(Activity, ex).DisplayToast(true);
                    }
                }
            };
            listView.SetAdapter(listAdapter);
            listAdapter.Click += (position) =>
            {
                LoadAudio(position);
            };
            // The more button opens a popup for that row. Save is disabled for rows already saved.
            // MenuPopupHelper is used so the item icons are drawn.
            listAdapter.ClickMore += (position, v) =>
            {
                Android.Support.V7.Widget.PopupMenu menu = new Android.Support.V7.Widget.PopupMenu(Activity, v);
                menu.Inflate(Resource.Menu.audio_popup_menu);
                var curentItem = list[position];
                if (curentItem.IsSaved)
                {
                    menu.Menu.FindItem(Resource.Id.miPopupSave).SetEnabled(false);
                }
                menu.SetOnMenuItemClickListener(new ListnerHelper.OnMenuItemClickListener()
                {
                    OnMenuItemClickImpl = (item) =>
                    {
                        switch (item.ItemId)
                        {
                            case Resource.Id.miPopupAdd:
                                // Adding to the user's audios needs the bare track id and owner
                                // id, not the composite key.
                                AddToMyAudios(curentItem.Id, curentItem.OwnerId);
                                return true;
                            case Resource.Id.miPopupSave:
                                // The row is marked saved and redrawn before SaveTrack is called,
                                // so the saved mark appears right away.
                                curentItem.IsSaved = true;
                                listAdapter.NotifyItemChanged(position);
                                SaveTrack(curentItem);
                                return true;
                            case Resource.Id.miPopupSaveMemory:
                                SaveToMemoryCheck(curentItem);
                                return true;
                            default:
                                return false;
                        }
                    }
                });
                MenuPopupHelper menuHelper = new MenuPopupHelper(Context, (MenuBuilder)menu.Menu, v);
                menuHelper.SetForceShowIcon(true);
                menuHelper.Show();
            };
            listView.AddOnScrollListener(new ListnerHelper.OnScrollListener
            {
                OnScrolledImpl = (RecyclerView recyclerView, int dx, int dy) =>
                  {
                      // Starts the next page when the last visible row is within visibleThreshold
                      // of the end. With 1000 items and the last visible at 995, a threshold of 5
                      // or more triggers a load.
                      if (layoutManager.ItemCount <= (layoutManager.FindLastVisibleItemPosition() + visibleThreshold))
                          {
                              if (taskGetAudios == null || taskGetAudios.IsCompleted)
                              {
                                  cancelTokenSource = new CancellationTokenSource();
                                  taskGetAudios = Task.Factory.StartNew(() =>
                                  {
                                      GetRecomendationsAudio(true);
                                  });
                              }
                          }
                  }
            });
            // The first load runs only when nothing is loaded yet, so a retained fragment whose
            // view is recreated keeps its rows.
            if (list.Count == 0 && api != null)
            {
                RefreshList();
            }

        }

        public override void OnResume()
        {
            base.OnResume();
            // Marks this screen in the navigation drawer and copies that item's title to the
            // action bar.
            var item = ((NavigationView)Activity.FindViewById(Resource.Id.nav_view)).Menu.FindItem(Resource.Id.Recomendation);
            item.SetChecked(true);
            ((AppCompatActivity)Activity).SupportActionBar.TitleFormatted = item.TitleFormatted;
        }

        /// <summary>
        /// Stores the same keys OnCreate reads, so the api can be rebuilt after the process is
        /// recreated.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState)
        {
            outState.PutString("access_token", access_token);
            outState.PutString("secret", secret);
            outState.PutString("id_user", idUser);
            base.OnSaveInstanceState(outState);
        }

        /// <summary>
        /// Caches the row's views. Both click handlers report AdapterPosition at tap time, so they
        /// always give the position the holder shows now.
        /// </summary>
        private class ViewHolder : RecyclerView.ViewHolder
        {
            public ImageView Icon;
            public TextView Title;
            public TextView Artist;
            public TextView Duration;
            public ImageView State;
            public ImageView Saved;
            public ImageButton More;

            public ViewHolder(View itemView, Action<int> click, Action<int, View> clickMore) : base(itemView)
            {
                itemView.Click += (sender, e) => click(AdapterPosition);
                Icon = itemView.FindViewById<ImageView>(Resource.Id.iv_extra);
                Title = itemView.FindViewById<TextView>(Resource.Id.tv_title);
                Artist = itemView.FindViewById<TextView>(Resource.Id.tv_artist);
                Duration = itemView.FindViewById<TextView>(Resource.Id.tv_duration);
                State = itemView.FindViewById<ImageView>(Resource.Id.track_state);
                Saved = itemView.FindViewById<ImageView>(Resource.Id.account_downloaded);
                More = itemView.FindViewById<ImageButton>(Resource.Id.open_more);
                More.Click += (sender, e) => clickMore(AdapterPosition, More);
            }
        }

        /// <summary>
        /// Track extended with the ids and flags set during loading. IsView means a database row
        /// existed before this load, IsPlay copies the stored played flag, and IsSaved means a
        /// saved copy exists.
        /// </summary>
        class AudioItem : MusicRepository.Track
        {
            public string Id = "";
            public string OwnerId = "";
            public bool IsView;
            public bool IsPlay;
            public bool IsSaved;
        }

        /// <summary>
        /// Thin adapter whose count comes from the shared list and whose create and bind steps are
        /// delegates supplied by the fragment. OnCreateViewHolderImpl is called without a null
        /// check, so it must be set before the adapter is attached.
        /// </summary>
        private class ArrayAdapter : RecyclerView.Adapter
        {

            public Action<ViewHolder, int> OnBindViewHolderImpl;
            public DOnCreateViewHolder OnCreateViewHolderImpl;

            private List<AudioItem> list;
            public Action<int> Click;
            public Action<int, View> ClickMore;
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
                return OnCreateViewHolderImpl(parent, (ViewType)viewType);
            }
            public delegate RecyclerView.ViewHolder DOnCreateViewHolder(ViewGroup parent, ViewType viewType);
        }

    }
}
