/*
 * A RecyclerView list fragment that shows items as a title and an icon and loads them page by page
 * through CreateTaskGetObjects, which subclasses override. Credentials come from Arguments on
 * first creation and from saved state afterwards, and they build the Api client. Scrolling near
 * the end starts a load only when none is running. Swipe-to-refresh clears the list and restarts
 * from offset zero, cancelling and waiting out a running load first. Icons download through
 * OkHttp, are rounded and cached by URL, then applied to the row if it is still laid out.
 */
using Android.App;
using Android.OS;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using VkApi;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Threading;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Support.V4.Widget;
using vkmusic.Helpers;
using Square.OkHttp3;
using vkmusic.helpers;
using Fragment = Android.Support.V4.App.Fragment;
using static Android.Support.V4.Widget.SwipeRefreshLayout;
using System;
using Java.Lang;


namespace vkmusic {
	public class ObjectListFragment : ListFragment {
		protected ObjectArrayAdapter listAdapter;
		protected LinearLayoutManager layoutManager;
		protected List<ObjectItem> list = new List<ObjectItem>();
		protected Api Api;
		OkHttpClient httpClient = new OkHttpClient ();
		string access_token;
		string secret;
		public string		IdUser;

		/// <summary>
		/// The current or last load, null before the first one; scroll and refresh check
		/// IsCompleted on it before starting another.
		/// </summary>
		protected Task taskGetObjects = null;
		protected CancellationTokenSource cancellationTokenSource = new CancellationTokenSource ();
		/// <summary>
		/// How close to the end the last visible row may be before more rows are requested; for
		/// example, 30 items with last visible position 20 gives 30 &lt;= 30, so a load starts.
		/// </summary>
		protected int visibleThreshold = 10;
		/// <summary>
		/// Reset to zero by RefreshList before the first load of a refresh.
		/// </summary>
		protected int OffsetObjects = 0;

		/// <summary>
		/// Icon cache keyed by URL, holding the launcher bitmap under "ic_launcher" as a
		/// placeholder; it is concurrent because download callbacks add to it off the UI thread.
		/// </summary>
		IDictionary<string, Bitmap>	imgCash = new ConcurrentDictionary<string, Bitmap>();


		/// <summary>
		/// The base load does nothing: it swaps in a new cancellation source and starts an empty
		/// task on its token, so callers can cancel it; every caller here passes true.
		/// </summary>
		public virtual Task CreateTaskGetObjects(bool refresh)
		{
			cancellationTokenSource = new CancellationTokenSource ();
			return Task.Factory.StartNew (() => {},cancellationTokenSource.Token);
		}

		protected class ViewHolder : RecyclerView.ViewHolder
		{
			public ImageView Icon;
			public TextView Name;

			public ViewHolder(View itemView, Action<int> click) : base(itemView)
			{
				Icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
				Name = itemView.FindViewById<TextView>(Resource.Id.name);
				// AdapterPosition is read when the click happens, not at bind time, so it reflects
				// the row's current position.
				itemView.Click += (sender, e) => click (AdapterPosition);
			}
		}

		protected class ObjectItem
		{
			public string 	Id;
			public string 	Title;
			public string 	UriIcon;

			public Bitmap	Icon;
			public string	Likes;

			public ObjectItem()
			{
				Id = "";
				Title = "";
				UriIcon = "";
			}
		}

		LayoutInflater inflater;
		protected SwipeRefreshLayout		swipeContainer;
		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// The bind code indexes this key directly, so it must be present before any row binds.
			imgCash.Add ("ic_launcher", BitmapFactory.DecodeResource (Resources, Resource.Mipmap.ic_launcher));

			inflater = (LayoutInflater)Activity.GetSystemService (Android.Content.Context.LayoutInflaterService);

			RetainInstance = true;
			HasOptionsMenu = true;
			// After recreation the credentials come from the bundle written by
			// OnSaveInstanceState.
			if (savedInstanceState == null)
			{
				access_token 	= Arguments.GetString("access_token");
				secret 			= Arguments.GetString ("secret");
				IdUser			= Arguments.GetString ("id_user");
			}
			else
			{
				access_token 	= savedInstanceState.GetString("access_token");
				secret 			= savedInstanceState.GetString ("secret");
				IdUser			= savedInstanceState.GetString ("id_user");
			}
				
			UserAgent userAgent = ExUserAgent.Generate ();
			Api = new Api(access_token, secret, userAgent);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(Resource.Layout.ObjectListFragment, container, false);
		}
		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);

			// These views are looked up on the activity rather than on the inflated view, so they
			// must be in the activity's hierarchy by now.
			swipeContainer = Activity.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeRefreshLayout);
			swipeContainer.Refresh += delegate {
				RefreshList ();
			};

			listView = Activity.FindViewById<RecyclerView>(Resource.Id.rvView);
			listView.HasFixedSize = true;

			layoutManager = new LinearLayoutManager (Activity);
			listView.SetLayoutManager(layoutManager);

			listAdapter = new ObjectArrayAdapter (list)
			{
				OnCreateViewHolderImpl = (ViewGroup parent, int viewType) =>
				{
					return new ViewHolder(LayoutInflater.From(Activity).Inflate(Resource.Layout.object_item, parent, false), listAdapter.Click);
				},
				OnBindViewHolderImpl = (holder, position) =>
				{
					try
					{
						ObjectItem item = list[position];
						
						holder.Name.Text = item.Title;						

						if (item.UriIcon.Equals("") == false)
						{
							// On a cache miss the placeholder is shown at once and a download is
							// queued; a cache hit skips the network.
							if (imgCash.ContainsKey(item.UriIcon) == false)
							{
								item.Icon = imgCash["ic_launcher"];
								holder.Icon.SetImageBitmap(item.Icon);

								Request request = new Request.Builder()
									.Url(item.UriIcon)
									.Build();
								httpClient.NewCall(request).Enqueue((call, response) =>
									{
										try
										{
											// The bitmap is rounded with radius 10 before caching,
											// so the cache holds rounded bitmaps.
											item.Icon = BitmapFactory.DecodeStream(response.Body().ByteStream());
											item.Icon = BitmapHelper.GetRoundedCornerBitmap(item.Icon, 10);

											string url;
											// Callbacks run on OkHttp threads, so inserts into the
											// shared cache are serialized; the check avoids a
											// duplicate-key exception when two downloads of one
											// URL finish. The key is the row's own URL, which binds
											// look up.
											lock(this)
											{											
												url = item.UriIcon;						
												if (imgCash.ContainsKey(url) == false)
												{
													imgCash.Add(url, item.Icon);
												}
											}

											// Activity is null once the fragment is detached, and
											// then only the cache is updated; otherwise the holder
											// at the bind-time position is updated if that row is
											// still laid out.
											Activity?.RunOnUiThread(() =>
												{
													ViewHolder viewHolder = (ViewHolder)listView.FindViewHolderForAdapterPosition(position);
													if (viewHolder != null)
													{		
														viewHolder.Icon.SetImageBitmap(item.Icon);
													}						
												});

										}
										catch (System.Exception e)
										{
											Logger logger = new Logger (Activity, e);
											logger.DisplayToast (true);
										}
										finally
										{
											// The body is closed whether decoding succeeded or
											// threw.
											response.Body().Close();
										}

									},
										(call, e) =>
									{
									});

							}
							else
							{
								holder.Icon.SetImageBitmap(imgCash[item.UriIcon]);
							}
						}
					}
					catch (System.Exception e)
					{
						Logger logger = new Logger (Activity, e);
						logger.DisplayToast (true);
					}
				},
			};



			listView.SetAdapter(listAdapter);			

			listView.AddOnScrollListener(new vkmusic.helpers.ListnerHelper.OnScrollListener
				{
					OnScrolledImpl = (RecyclerView recyclerView, int dx, int dy) => {

						if (layoutManager.ItemCount <= (layoutManager.FindLastVisibleItemPosition () + this.visibleThreshold)) 
						{
							if (taskGetObjects == null || taskGetObjects.IsCompleted)
							{
								taskGetObjects = CreateTaskGetObjects (true);
							}
						}
					}
				});

			// The list is loaded only when it is empty, so a retained fragment's rows are not
			// reloaded when its view is recreated.
			if (list.Count == 0 && Api != null)
			{
				RefreshList ();
			}
		}

		void RefreshList()
		{
			swipeContainer.Refreshing = true;

			// While a load is running, it is cancelled and polled every 10 ms on a pool thread
			// until it finishes, so the list is not cleared while the old load may still add rows;
			// clearing and restarting then happen on the UI thread.
			if (taskGetObjects != null && taskGetObjects.IsCompleted == false)
			{
				cancellationTokenSource.Cancel ();
				Task.Factory.StartNew (() => {
					while(taskGetObjects.IsCompleted == false)
					{
						Task.Delay(10).Wait();
					}
					OffsetObjects = 0;
					Activity?.RunOnUiThread(() => {
						int s = this.list.Count;
						this.list.Clear();
						this.listAdapter.NotifyItemRangeRemoved(0, s);

						// A load that a scroll started meanwhile is superseded too.
						cancellationTokenSource.Cancel ();
						cancellationTokenSource = new CancellationTokenSource ();
						taskGetObjects = CreateTaskGetObjects (true);
					});
				});
			}
			else
			{
				// With no load running, the list is cleared and reloaded immediately; the removed
				// count is taken before Clear so the notification covers every old row.
				int s = this.list.Count;
				this.list.Clear();
				this.listAdapter.NotifyItemRangeRemoved(0, s);

				OffsetObjects = 0;
				cancellationTokenSource = new CancellationTokenSource ();
				taskGetObjects = CreateTaskGetObjects (true);
			}
		}

		/// <summary>
		/// Delegates creation and binding to lambdas the fragment sets and shares the fragment's
		/// list instance, so list changes appear after a notify call.
		/// </summary>
		protected class ObjectArrayAdapter : RecyclerView.Adapter
		{
			public Action<ViewHolder, int>	OnBindViewHolderImpl;
			public DOnCreateViewHolder		OnCreateViewHolderImpl;

			private List<ObjectItem> list;
			public Action<int> Click;


			public delegate RecyclerView.ViewHolder DOnCreateViewHolder(ViewGroup parent, int viewType);

			public ObjectArrayAdapter(List<ObjectItem> list) 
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
				OnBindViewHolderImpl?.Invoke ((ViewHolder)holder, position);
			}

			public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
			{
				// This is invoked without a null check, so it must be set before the adapter is
				// attached, and it must return the nested ViewHolder type that binding casts to.
				return OnCreateViewHolderImpl (parent, viewType);
			}
		}



		public override void OnDestroy()
		{
			base.OnDestroy();

			// Only a running load needs cancelling; a completed task is left alone.
			if (taskGetObjects != null && taskGetObjects.IsCompleted == false)
			{
				this.cancellationTokenSource.Cancel ();
			}
		}			

		public override void OnSaveInstanceState(Bundle outState)
		{
			outState.PutString ("access_token", access_token);
			outState.PutString ("secret", secret);
			outState.PutString ("id_user", IdUser);

			base.OnSaveInstanceState(outState);
		}
	}
}
