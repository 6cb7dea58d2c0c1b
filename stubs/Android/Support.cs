// Stand-in for the support libraries' widgets (RecyclerView, Toolbar, PopupMenu, SearchView,
// SwipeRefreshLayout, DrawerLayout, NavigationView) and Google's ad view, which loads no ad.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;

namespace Android.Support.V7.Widget
{
    using View = Android.Views.View;
    using Android.Support.V7.View.Menu;

    /// <summary>A list with a screen of ten rows: only the rows on screen have holders, made and bound by the adapter.</summary>
    public class RecyclerView : ViewGroup
    {
        public const int ScreenRows = 10;
        Adapter adapter;
        readonly List<OnScrollListener> scrollListeners = new List<OnScrollListener>();
        readonly Dictionary<int, ViewHolder> holders = new Dictionary<int, ViewHolder>();
        (int first, int last) shown = (-1, -1);

        public bool HasFixedSize { get; set; }
        public bool NestedScrollingEnabled { get; set; }
        public int FirstRow { get; private set; }
        public int ItemCount => adapter?.ItemCount ?? 0;
        public int LastRow => Math.Min(FirstRow + ScreenRows, ItemCount) - 1;

        public void SetAdapter(Adapter adapter)
        {
            this.adapter = adapter;
            // A null adapter throws here, where Android's setAdapter accepts null to empty the
            // list.
            adapter.owner = this;
            RequestLayout();
        }

        public Adapter GetAdapter() => adapter;
        public void SetLayoutManager(LayoutManager layout) => layout.owner = this;
        public void AddOnScrollListener(OnScrollListener listener) => scrollListeners.Add(listener);

        public ViewHolder FindViewHolderForAdapterPosition(int position) => holders.TryGetValue(position, out var h) ? h : null;

        /// <summary>The holder of a row, scrolled on screen first.</summary>
        public ViewHolder Row(int position)
        {
            if (position < FirstRow || position > LastRow) ScrollTo(position);
            return FindViewHolderForAdapterPosition(position);
        }

        /// <summary>A person's scroll that brings the row on screen; the scroll listeners hear of it.</summary>
        public void ScrollTo(int position)
        {
            int old = FirstRow;
            FirstRow = Math.Max(0, Math.Min(position, ItemCount - ScreenRows));
            Layout(false);
            // dy counts rows here, where Android gives pixels.
            foreach (var l in scrollListeners.ToList()) l.OnScrolled(this, 0, FirstRow - old);
        }

        bool layoutRequested;

        internal void RequestLayout()
        {
            if (layoutRequested) return;
            layoutRequested = true;
            Device.Post(() =>
            {
                layoutRequested = false;
                Layout();
            });
        }

        /// <summary>Makes and binds the holders of the rows on screen; when those rows change, the scroll listeners hear of it, as after a layout on Android.</summary>
        internal void Layout(bool notify = true)
        {
            if (adapter == null) return;
            FirstRow = Math.Max(0, Math.Min(FirstRow, ItemCount - ScreenRows));
            var unused = new Queue<ViewHolder>(holders.Values);
            holders.Clear();
            Children.Clear();
            for (int position = FirstRow; position <= LastRow; position++)
            {
                // Holders are reused whatever their view type; Android keeps a separate pool for
                // each type.
                var holder = unused.Count > 0 ? unused.Dequeue() : adapter.OnCreateViewHolder(this, adapter.GetItemViewType(position));
                holder.AdapterPosition = position;
                holders[position] = holder;
                AddView(holder.ItemView);
                adapter.OnBindViewHolder(holder, position);
            }
            foreach (var h in unused) h.AdapterPosition = -1;
            var now = ItemCount == 0 ? (-1, -1) : (FirstRow, LastRow);
            if (notify && now != shown)
            {
                shown = now;
                foreach (var l in scrollListeners.ToList()) l.OnScrolled(this, 0, 0);
            }
            shown = now;
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal RecyclerView owner;
            public abstract int ItemCount { get; }
            public abstract void OnBindViewHolder(ViewHolder holder, int position);
            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
            public virtual int GetItemViewType(int position) => 0;

            /// <summary>As on Android, a change is laid out on the UI thread after the code that made it.</summary>
            void Changed() => owner?.RequestLayout();
            public void NotifyDataSetChanged() => Changed();
            /// <summary>
            /// Each of these lays out and rebinds every row on screen, where Android rebinds only
            /// the rows named.
            /// </summary>
            public void NotifyItemChanged(int position) => Changed();
            public void NotifyItemRemoved(int position) => Changed();
            public void NotifyItemRangeInserted(int start, int count) => Changed();
            public void NotifyItemRangeRemoved(int start, int count) => Changed();
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            public View ItemView { get; }
            public int AdapterPosition { get; internal set; } = -1;
            protected ViewHolder(View itemView) { ItemView = itemView; }
        }

        public abstract class OnScrollListener : Java.Lang.Object
        {
            public virtual void OnScrolled(RecyclerView recyclerView, int dx, int dy) { }
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView owner;
        }

        public override string Describe() => $"rows {FirstRow}-{LastRow} of {ItemCount}";
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public LinearLayoutManager(Context context) { }
        public int ItemCount => owner.ItemCount;
        public int FindLastVisibleItemPosition() => owner.LastRow;
    }

    public class Toolbar : ViewGroup
    {
        public string Title { get; set; } = "";

        /// <summary>The options menu's visible action items, as views with the items' ids.</summary>
        internal void ShowActions(MenuBuilder menu)
        {
            Children.Clear();
            foreach (var item in menu.Items.Where(i => i.IsAction))
            {
                var button = new ActionMenuItemView { Id = item.ItemId, Text = item.Title, Item = item };
                View view = item.ActionView ?? button;
                item.Changed = () =>
                {
                    button.SetIcon(item.Icon);
                    view.Visibility = item.IsVisible ? ViewStates.Visible : ViewStates.Gone;
                };
                item.Changed();
                AddView(view);
            }
        }

        public override string Describe() => $"\"{Title}\"";
    }

    public class PopupMenu : Java.Lang.Object
    {
        public interface IOnMenuItemClickListener
        {
            bool OnMenuItemClick(IMenuItem item);
        }

        readonly MenuBuilder menu = new MenuBuilder();
        public PopupMenu(Context context, View anchor) { }
        public IMenu Menu => menu;
        public void Inflate(int menuRes) => new MenuInflater().Inflate(menuRes, menu);
        public void SetOnMenuItemClickListener(IOnMenuItemClickListener listener) => menu.ClickListener = listener;
    }

    public class SearchView : ViewGroup
    {
        public interface IOnQueryTextListener
        {
            bool OnQueryTextChange(string newText);
            bool OnQueryTextSubmit(string query);
        }

        IOnQueryTextListener listener;
        public string Query { get; private set; } = "";
        public void SetOnQueryTextListener(IOnQueryTextListener listener) => this.listener = listener;
        public void SetIconifiedByDefault(bool iconified) { }
        public void SetSearchableInfo(Android.App.SearchableInfo searchable) { }

        /// <summary>A query typed and submitted; a blank one is not submitted.</summary>
        public void Submit(string query)
        {
            Query = query;
            listener?.OnQueryTextChange(query);
            if (query.Trim().Length > 0) listener?.OnQueryTextSubmit(query);
        }

        public override string Describe() => $"\"{Query}\"";
    }
}

namespace Android.Support.V4.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        public bool Refreshing { get; set; }
        public event EventHandler Refresh;

        /// <summary>A person pulls the list down.</summary>
        public void Pull()
        {
            Refreshing = true;
            Refresh?.Invoke(this, EventArgs.Empty);
        }

        public override string Describe() => Refreshing ? "refreshing" : "";
    }

    public class DrawerLayout : ViewGroup
    {
        public interface IDrawerListener { }

        public bool Open { get; private set; }
        /// <summary>
        /// The listener is not kept and hears of no opening or closing, and gravity is ignored
        /// throughout.
        /// </summary>
        public void AddDrawerListener(IDrawerListener listener) { }
        public bool IsDrawerOpen(int gravity) => Open;
        public void OpenDrawer(int gravity) => Open = true;
        public void CloseDrawer(int gravity) => Open = false;
    }
}

namespace Android.Support.V4.View
{
    public static class GravityCompat
    {
        public const int Start = 8388611;
    }
}

namespace Android.Support.Design.Widget
{
    using Android.Support.V7.View.Menu;

    public class NavigationView : ViewGroup
    {
        public interface IOnNavigationItemSelectedListener
        {
            bool OnNavigationItemSelected(IMenuItem item);
        }

        readonly MenuBuilder menu = new MenuBuilder { SingleChecked = true };
        internal Android.Views.View Header;
        public IOnNavigationItemSelectedListener Listener { get; private set; }
        public IMenu Menu => menu;
        /// <summary>
        /// The index is ignored, so the one header is returned for any index.
        /// </summary>
        public Android.Views.View GetHeaderView(int index) => Header;
        public void SetNavigationItemSelectedListener(IOnNavigationItemSelectedListener listener) => Listener = listener;
    }
}

namespace Android.Gms.Ads
{
    public static class MobileAds
    {
        public static void Initialize(Context context, string applicationCode) { }
    }

    public class AdListener : Java.Lang.Object
    {
        public virtual void OnAdLoaded() { }
        public virtual void OnAdFailedToLoad(int errorCode) { }
    }

    public class AdRequest : Java.Lang.Object
    {
        public const int ErrorCodeNetworkError = 2;

        public class Builder : Java.Lang.Object
        {
            public AdRequest Build() => new AdRequest();
        }
    }

    /// <summary>A plain ad stand-in: no ad network is here, so every load fails.</summary>
    public class AdView : ViewGroup
    {
        public AdListener AdListener { get; set; }

        public void LoadAd(AdRequest request)
        {
            var listener = AdListener;
            Device.Post(() => listener?.OnAdFailedToLoad(AdRequest.ErrorCodeNetworkError));
        }
    }
}
