/*
 * Provides an audio search screen. A submitted query starts a background task that fetches one
 * page of results through the API, turns each JSON entry into an AudioItem, marks it if the local
 * database already holds it, and appends it to a list shown by a RecyclerView. Scrolling near the
 * end fetches the next page from a running offset. A new query or swipe-to-refresh first waits for
 * any running fetch, then resets the offset, selection and list. Tapping a row plays it through
 * the shared player controller, and row icons are downloaded on demand, rounded and cached by URL.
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
using Android.Views.InputMethods;
using Android.Widget;
using Newtonsoft.Json.Linq;
using Square.OkHttp3;
using vkmusic.Fragments.Audios;
using vkmusic.Helpers;
using vkmusic.helpers;

namespace vkmusic
{
    public class SearchAudioFragment : ListAudioFragment
    {
        /// <summary>
        /// Adapter over the same list instance, created in OnViewCreated; each change to list is
        /// paired with a notify call on it.
        /// </summary>
        private ArrayAdapter listAdapter;
        private LinearLayoutManager layoutManager;
        /// <summary>
        /// Most recent background page load, null before the first search; refresh and scrolling
        /// check it so only one load runs at a time.
        /// </summary>
        private Task taskGetAudios;
        /// <summary>
        /// Number of results already received for the current query, passed as the search offset
        /// and reset to zero on refresh.
        /// </summary>
        private int offsetAudio;
        private LayoutInflater inflater;
        /// <summary>
        /// Last submitted query; while it is null or empty, refresh and scrolling start no search.
        /// </summary>
        private string textSearch;
        /// <summary>
        /// Backing rows, shared by reference with the adapter, so every add or clear must be
        /// followed by the matching notify call.
        /// </summary>
        private List<AudioItem> list = new List<AudioItem>();

        public SearchAudioFragment()
        {
        }

        /// <summary>
        /// Runs on a background task. It fetches one page from offsetAudio and builds the items. In
        /// finally it advances the offset and posts the append to the UI thread; refresh makes that
        /// posted action stop the swipe indicator.
        /// </summary>
        private void SearchAudios(string textSearch, bool refresh)
        {
            // Page size per request; the offset grows by the number actually returned, so a short
            // page still lines up the next request.
            int count = 300;
            UpdateProgressBarShow();
            List<AudioItem> newData = new List<AudioItem>();
            VKMusicDb.Context db = new VKMusicDb.Context();
            try
            {
                JArray audios = api.AudioSearch(textSearch, false, false, count, offsetAudio);
                // The early return still runs finally, which adds zero to the offset, posts the
                // swipe reset and hides the progress bar.
                if (audios.Count == 0)
                {
                    UpdateProgressBarHide();
                    return;
                }
                foreach (JObject audio in audios)
                {
                    Android.Net.Uri uri = Android.Net.Uri.Parse(audio["url"].ToString());
                    // The query string is removed from the track URL before it is stored on the
                    // item.
                    uri = uri.BuildUpon().ClearQuery().Build();
                    AudioItem item = new AudioItem();
                    item.Artist = audio["artist"].ToString();
                    item.Title = audio["title"].ToString();
                    item.UriTrack = uri.ToString();
                    item.Duration = audio["duration"].ToString();
                    item.OwnerId = audio["owner_id"].ToString();
                    item.Id = audio["id"].ToString();
                    // Key in the same form as SavedAudioTracks ids; for example, owner 12 and id
                    // 34 give "12_34".
                    item.IdFull = string.Concat(item.OwnerId, "_", item.Id);
                    // UriIcon is set here only when both album and its thumb are present.
                    if (audio.ContainsKey("album"))
                    {
                        JObject album = audio["album"] as JObject;
                        if (album.ContainsKey("thumb"))
                        {
                            item.UriIcon = album["thumb"]["photo_135"].ToString();
                        }
                    }
                    // One database lookup per result marks tracks already saved; the flag drives
                    // the row's saved marker and disables the save menu entry.
                    if (db.SavedAudioTracks.Where(x => x.Id == item.IdFull).FirstOrDefault() != null)
                    {
                        item.IsSaved = true;
                    }
                    newData.Add(item);
                }
            }
            catch (VkApi.Api.UserAuthFailedException)
            {
                // An auth failure opens the login screen for a result; no rows from this page are
                // added, and finally still hides the progress bar.
                Intent intent = new Intent(Activity, typeof(LoginActivity));
                StartActivityForResult(intent, (int)Activities.LoginActivityId);
            }
            catch (Exception ex)
            {
                new Logger(Activity, ex).DisplayToast(true);
                UpdateProgressBarHide();
            }
            finally
            {
                // The offset moves past this page before the posted action can clear it.
                offsetAudio += newData.Count;
                // Posted because this method runs off the UI thread, and list and adapter are
                // changed there; if Activity is null, nothing is posted.
                Activity?.RunOnUiThread(() =>
                {
                    if (newData.Any())
                    {
                        // Index of the first new row, used for the range insert; for example, 300
                        // existing rows plus 300 new rows inserts positions 300 to 599.
                        int start = list.Count;
                        list.AddRange(newData);
                        if (list.Count == 0)
                        {
                            listAdapter.NotifyDataSetChanged();
                        }
                        else
                        {
                            listAdapter.NotifyItemRangeInserted(start, newData.Count);
                        }
                        // newData is cleared inside the posted action, after the offset update
                        // above.
                        newData.Clear();
                    }
                    if (refresh)
                    {
                        swipeContainer.Refreshing = false;
                    }
                });
                UpdateProgressBarHide();
            }
        }

        /// <summary>
        /// Starts the current query again from offset zero with an empty list and no selection, and
        /// does nothing beyond the base refresh when no query was entered.
        /// </summary>
        protected override void RefreshList()
        {
            base.RefreshList();
            if (string.IsNullOrEmpty(textSearch))
            {
                return;
            }
            if (taskGetAudios != null && !taskGetAudios.IsCompleted)
            {
                // The running load is cancelled and awaited on another task by polling every 10
                // ms, so the UI thread is not blocked.
                cancelTokenSource.Cancel();
                Task.Factory.StartNew(() =>
                {
                    while (!taskGetAudios.IsCompleted)
                    {
                        Task.Delay(10).Wait();
                    }
                    // Resetting only after the old load completes keeps its offset increment from
                    // landing after the reset; its posted append is queued before the clear below,
                    // so the clear removes those rows too.
                    offsetAudio = 0;
                    curPosition = -1;
                    Activity?.RunOnUiThread(() =>
                    {
                        int removed = list.Count();
                        list.Clear();
                        listAdapter.NotifyItemRangeRemoved(0, removed);
                        // A fresh token source replaces the cancelled one before the new load
                        // starts.
                        cancelTokenSource = new CancellationTokenSource();
                        taskGetAudios = Task.Factory.StartNew(() =>
                        {
                            SearchAudios(textSearch, true);
                        });
                    });
                });
                return;
            }
            // No load is running, so the reset and the new search happen directly on the calling
            // thread.
            int count = list.Count();
            list.Clear();
            listAdapter.NotifyItemRangeRemoved(0, count);
            offsetAudio = 0;
            curPosition = -1;
            cancelTokenSource = new CancellationTokenSource();
            taskGetAudios = Task.Factory.StartNew(() =>
            {
                SearchAudios(textSearch, true);
            });
        }

        protected override void LoadAudio(int position)
        {
            // Plays the row at position through the shared player and makes it the highlighted
            // selection.
            base.LoadAudio(position);
            try
            {
                // Out-of-range positions, including the -1 set on refresh, are ignored.
                if (position < 0 || list.Count == 0 || position >= list.Count)
                {
                    return;
                }
                VKMusicDb.Context db = new VKMusicDb.Context();
                AudioItem item = list[position];
                // The player's save button is hidden for tracks already in the database and shown
                // with the save icon otherwise.
                if (db.SavedAudioTracks.Where(s => s.Id == item.IdFull).FirstOrDefault() != null)
                {
                    controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
                }
                else
                {
                    controllerAudioPlayer.Holder.PlayerSave.SetImageResource(Resource.Drawable.ic_save_24);
                    controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Visible;
                }
                controllerAudioPlayer.SetVisibility(true);
                controllerAudioPlayer.SetTitle(string.Concat(list[position].Artist, " - ", list[position].Title));
                mps.Track = item;
                mediaController?.GetTransportControls().Play();
                curPosition = position;
                // A full rebind clears the accent background of the previous row and applies it to
                // the new curPosition row.
                listAdapter.NotifyDataSetChanged();
            }
            catch (Exception ex)
            {
                new Logger(Activity, ex).DisplayToast(true);
            }
        }

        /// <summary>
        /// Puts the credentials in Arguments under the same keys OnSaveInstanceState writes, so
        /// OnCreate can read them from either bundle.
        /// </summary>
        public static SearchAudioFragment newInstance(string access_token, string secret, string id_user)
        {
            Bundle args = new Bundle();
            args.PutString("access_token", access_token);
            args.PutString("secret", secret);
            args.PutString("id_user", id_user);
            return new SearchAudioFragment { Arguments = args };
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            inflater = (LayoutInflater)Activity.GetSystemService(Context.LayoutInflaterService);
            // Keeps this instance, with its list, offset and running task, across configuration
            // changes.
            RetainInstance = true;
            HasOptionsMenu = true;
            Bundle bundle;
            // A saved state takes priority over Arguments.
            if (savedInstanceState == null)
            {
                bundle = Arguments;
            }
            else
            {
                bundle = savedInstanceState;
            }
            access_token = bundle.GetString("access_token");
            secret = bundle.GetString("secret");
            idUser = bundle.GetString("id_user");
            VkApi.UserAgent userAgent = ExUserAgent.Generate();
            // The API client is built from the restored credentials and a device user agent before
            // any search can run.
            api = new VkApi.Api(access_token, secret, userAgent);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.fragment_search_audio, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            swipeContainer = (SwipeRefreshLayout)Activity.FindViewById(Resource.Id.swipeSearchContainer);
            swipeContainer.Refresh += (s, args) =>
            {
                RefreshList();
            };

            // The player controller is a separate fragment found by its type-name tag; its save
            // button stays hidden until LoadAudio decides.
            controllerAudioPlayer = (ControllerAudioPlayer)FragmentManager.FindFragmentByTag(typeof(ControllerAudioPlayer).Name);
            controllerAudioPlayer.Holder.PlayerSave.Visibility = ViewStates.Invisible;
            controllerAudioPlayer.Holder.PlayerSave.SetOnClickListener(new ListnerHelper.OnClickListener
            {
                OnClickImpl = v =>
                {
                    if (curPosition < 0 || curPosition >= list.Count)
                    {
                        return;
                    }
                    AudioItem item = list[curPosition];
                    // The row is marked and rebound before SaveTrack, so the saved marker shows at
                    // once.
                    item.IsSaved = true;
                    listAdapter.NotifyItemChanged(curPosition);
                    SaveTrack(item);
                }
            });

            listView = (RecyclerView)Activity.FindViewById(Resource.Id.rvSearch);
            listView.HasFixedSize = true;
            layoutManager = new LinearLayoutManager(Activity);
            listView.SetLayoutManager(layoutManager);

            listAdapter = new ArrayAdapter(list)
            {
                OnCreateViewHolderImpl = (parent, viewType) =>
                {
                    // The holder receives Click and ClickMore as they are when it is created, so
                    // handlers attached later reach only holders created after that.
                    return new ViewHolder(LayoutInflater.From(Activity).Inflate(Resource.Layout.item_audio, parent, false), listAdapter.Click, listAdapter.ClickMore);
                },
                OnBindViewHolderImpl = (holder, position) =>
                {
                    try
                    {
                        AudioItem item = list[position];
                        // Only the row at curPosition gets the accent background; every other row
                        // is reset to transparent because holders are reused.
                        if (position == curPosition)
                        {
                            holder.ItemView.SetBackgroundColor(new Color(ContextCompat.GetColor(Activity, Resource.Color.colorAccent)));
                        }
                        else
                        {
                            holder.ItemView.SetBackgroundColor(Color.Argb(0, 0, 0, 0));
                        }
                        holder.Title.Text = item.Title;
                        holder.Artist.Text = item.Artist;
                        // Duration is in whole seconds; 185 gives 3 minutes and 5 seconds, shown
                        // as "3:05" after the single-digit pad. A parse failure falls to the catch
                        // below.
                        int duration = int.Parse(item.Duration);
                        int minutes = duration / 60;
                        int seconds = duration % 60;
                        holder.Duration.Text = string.Concat(minutes, ":", seconds.ToString().Length == 1 ? string.Concat("0", seconds) : seconds.ToString());
                        if (!item.UriIcon.Equals(""))
                        {
                            if (!imgCash.ContainsKey(item.UriIcon))
                            {
                                // The placeholder is shown at once while the real icon downloads.
                                item.Icon = imgCash["ic_launcher"];
                                holder.Icon.SetImageBitmap(item.Icon);
                                Request request = new Request.Builder().Url(item.UriIcon).Build();
                                // This callback runs off the UI thread. The failure callback does
                                // nothing, so the placeholder stays until a later bind tries
                                // again.
                                httpClient.NewCall(request).Enqueue((call, response) =>
                                {
                                    try
                                    {
                                        // The decoded image is rounded with a 10-pixel radius
                                        // before it is cached.
                                        item.Icon = BitmapFactory.DecodeStream(response.Body().ByteStream());
                                        item.Icon = BitmapHelper.GetRoundedCornerBitmap(item.Icon, 10);
                                        // The cache key is the item's icon URL, which binds look
                                        // up.
                                        string url = item.UriIcon;
                                        // Several downloads can finish together, so adds to the
                                        // shared cache are serialized, and a URL added by another
                                        // download is not added again.
                                        lock (this)
                                        {
                                            if (!imgCash.ContainsKey(url))
                                            {
                                                imgCash.Add(url, item.Icon);
                                            }
                                        }
                                        Activity?.RunOnUiThread(() =>
                                        {
                                            // Uses the position captured at bind time; the result
                                            // is null when that row is not laid out, and the
                                            // cached bitmap is then used on the next bind.
                                            ViewHolder viewHolder = (ViewHolder)listView.FindViewHolderForAdapterPosition(position);
                                            if (viewHolder != null)
                                            {
                                                viewHolder.Icon.SetImageBitmap(item.Icon);
                                            }
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        new Logger(Activity, ex).DisplayToast(true);
                                    }
                                    finally
                                    {
                                        // The response body is closed on both success and decode
                                        // failure.
                                        response.Body().Close();
                                    }
                                }, (call, e) =>
                                {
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
                        if (item.IsSaved)
                        {
                            holder.Saved.Visibility = ViewStates.Visible;
                        }
                        else
                        {
                            holder.Saved.Visibility = ViewStates.Gone;
                        }
                    }
                    catch (Exception ex)
                    {
                        new Logger(Activity, ex).DisplayToast(true);
                    }
                }
            };
            listView.SetAdapter(listAdapter);

            listAdapter.Click += position =>
            {
                LoadAudio(position);
            };
            listAdapter.ClickMore += (position, v) =>
            {
                Android.Support.V7.Widget.PopupMenu popup = new Android.Support.V7.Widget.PopupMenu(Activity, v);
                popup.Inflate(Resource.Menu.audio_popup_menu);
                // A saved item gets its save entry disabled; the menu actions act on this captured
                // item and position.
                AudioItem curentItem = list[position];
                if (curentItem.IsSaved)
                {
                    popup.Menu.FindItem(Resource.Id.miPopupSave).SetEnabled(false);
                }
                popup.SetOnMenuItemClickListener(new ListnerHelper.OnMenuItemClickListener
                {
                    OnMenuItemClickImpl = item =>
                    {
                        // Handled entries return true, and any other entry returns false.
                        switch (item.ItemId)
                        {
                            case Resource.Id.miPopupAdd:
                                AddToMyAudios(curentItem.Id, curentItem.OwnerId);
                                return true;
                            case Resource.Id.miPopupSave:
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
                // The helper is used with forced icons so the popup shows the menu item icons.
                Android.Support.V7.View.Menu.MenuPopupHelper menuHelper = new Android.Support.V7.View.Menu.MenuPopupHelper(Context, (Android.Support.V7.View.Menu.MenuBuilder)popup.Menu, v);
                menuHelper.SetForceShowIcon(true);
                menuHelper.Show();
            };

            listView.AddOnScrollListener(new ListnerHelper.OnScrollListener
            {
                OnScrolledImpl = (recyclerView, dx, dy) =>
                {
                    // Loads the next page once the last visible row is within visibleThreshold of
                    // the end, and only when no load is running and a query has been entered.
                    if (layoutManager.ItemCount <= layoutManager.FindLastVisibleItemPosition() + visibleThreshold && !string.IsNullOrEmpty(textSearch))
                    {
                        // Runs only when no load is active, so repeated scroll events do not stack
                        // requests. For example, with 300 items, a last visible position of 295
                        // and a threshold of 5, 300 <= 300 starts the next page at offset 300.
                        if (taskGetAudios == null || taskGetAudios.IsCompleted)
                        {
                            cancelTokenSource = new CancellationTokenSource();
                            taskGetAudios = Task.Factory.StartNew(() =>
                            {
                                SearchAudios(textSearch, true);
                            });
                        }
                    }
                }
            });
        }

        public override void OnResume()
        {
            base.OnResume();
            // Checks the search entry in the navigation drawer and copies its title to the action
            // bar.
            IMenuItem menuItem = ((NavigationView)Activity.FindViewById(Resource.Id.nav_view)).Menu.FindItem(Resource.Id.SearchAudio);
            menuItem.SetChecked(true);
            ((AppCompatActivity)Activity).SupportActionBar.TitleFormatted = menuItem.TitleFormatted;
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            inflater.Inflate(Resource.Menu.menu_search, menu);
            IMenuItem searchItem = menu.FindItem(Resource.Id.action_search);
            Android.Support.V7.Widget.SearchView searchView = (Android.Support.V7.Widget.SearchView)searchItem.ActionView;
            Android.App.SearchManager searchManager = (Android.App.SearchManager)Activity.GetSystemService(Context.SearchService);
            if (searchManager != null)
            {
                // Searchable info is attached only when the search service is available.
                searchView.SetSearchableInfo(searchManager.GetSearchableInfo(Activity.ComponentName));
            }
            searchView.SetIconifiedByDefault(false);
            searchView.SetOnQueryTextListener(new ListnerHelper.OnQueryTextListener
            {
                OnQueryTextChangeImpl = newText =>
                {
                    // Typing alone starts nothing; a search runs only on submit.
                    return true;
                },
                OnQueryTextSubmitImpl = query =>
                {
                    // The query is stored before RefreshList, which reads it.
                    textSearch = query;
                    RefreshList();
                    ((InputMethodManager)Activity.ApplicationContext.GetSystemService(Context.InputMethodService)).HideSoftInputFromWindow(searchView.WindowToken, HideSoftInputFlags.None);
                    return true;
                }
            });
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            return base.OnOptionsItemSelected(item);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            // Same keys as newInstance, so OnCreate restores the credentials whichever bundle it
            // uses.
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
            public ImageButton More;

            public ViewHolder(View itemView, Action<int> click, Action<int, View> clickMore) : base(itemView)
            {
                itemView.Click += (sender, e) =>
                {
                    // AdapterPosition is read at click time, so it reflects inserts and removals
                    // made after binding.
                    click.Invoke(AdapterPosition);
                };
                Icon = (ImageView)itemView.FindViewById(Resource.Id.iv_extra);
                Title = (TextView)itemView.FindViewById(Resource.Id.tv_title);
                Artist = (TextView)itemView.FindViewById(Resource.Id.tv_artist);
                Duration = (TextView)itemView.FindViewById(Resource.Id.tv_duration);
                Saved = (ImageView)itemView.FindViewById(Resource.Id.account_downloaded);
                More = (ImageButton)itemView.FindViewById(Resource.Id.open_more);
                More.Click += (sender, e) =>
                {
                    clickMore.Invoke(AdapterPosition, More);
                };
            }
        }

        /// <summary>
        /// Track extended with the saved flag and the two id parts that form IdFull.
        /// </summary>
        private class AudioItem : MusicRepository.Track
        {
            public bool IsSaved;
            public string Id = "";
            public string OwnerId = "";
        }

        /// <summary>
        /// RecyclerView adapter whose binding and holder creation are supplied as delegates by the
        /// fragment.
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
                // The count is read live from the shared list, so it changes as soon as the list
                // does.
                get { return list.Count; }
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
            {
                OnBindViewHolderImpl?.Invoke((ViewHolder)holder, position);
            }

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                // No null check, so OnCreateViewHolderImpl must be set before the adapter is
                // attached.
                return OnCreateViewHolderImpl.Invoke(parent, viewType);
            }

            public delegate RecyclerView.ViewHolder DOnCreateViewHolder(ViewGroup parent, int viewType);
        }
    }
}
