// Stand-in for Android's views and widgets (Android.Views, Android.Widget), built from the app's
// layout and menu XML. Nothing is drawn: the device prints the views as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public class View : Java.Lang.Object
    {
        public int Id { get; set; } = -1;
        public ViewStates Visibility { get; set; }
        public bool Selected { get; set; }
        public ViewGroup Parent { get; internal set; }
        public Color Background { get; private set; }
        public Android.OS.IBinder WindowToken { get; } = new Android.OS.Binder();
        public event EventHandler Click;
        IOnClickListener clickListener;

        public interface IOnClickListener
        {
            void OnClick(View v);
        }

        public void SetOnClickListener(IOnClickListener listener) => clickListener = listener;

        /// <summary>A tap on this view.</summary>
        public virtual bool PerformClick()
        {
            clickListener?.OnClick(this);
            Click?.Invoke(this, EventArgs.Empty);
            // Returns true even when no listener or handler is set, unlike Android, whose
            // performClick then returns false.
            return true;
        }

        public void SetBackgroundColor(Color color) => Background = color;
        /// <summary>
        /// Stores the resource id itself as the color, whereas Android loads that resource as a
        /// drawable.
        /// </summary>
        public void SetBackgroundResource(int resid) => Background = new Color(resid);
        /// <summary>
        /// Does nothing in this stub, while Android schedules the view to be redrawn.
        /// </summary>
        public void Invalidate() { }

        /// <summary>
        /// An id of -1 here matches a view that has no id, whereas Android's findViewById returns
        /// null for that id.
        /// </summary>
        public virtual View FindViewById(int id) => Id == id ? this : null;
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        /// <summary>Its state as the device prints it.</summary>
        public virtual string Describe() => "";
    }

    public class ViewGroup : View
    {
        public List<View> Children { get; } = new List<View>();

        public void AddView(View child)
        {
            // There is no check that the child already has a parent, unlike Android, which throws
            // in that case.
            child.Parent = this;
            Children.Add(child);
        }

        public void RemoveView(View child)
        {
            Children.Remove(child);
            child.Parent = null;
        }

        public override View FindViewById(int id)
        {
            if (Id == id) return this;
            foreach (var child in Children.ToList())
            {
                var found = child.FindViewById(id);
                if (found != null) return found;
            }
            return null;
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        internal LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        /// <summary>Builds the views of a layout; attached to root, root is returned.</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var view = Build(Device.Xml(resource));
            if (!attachToRoot) return view;
            // With attachToRoot true and a null root this throws, whereas Android then returns the
            // inflated view unattached.
            root.AddView(view);
            return root;
        }

        View Build(XElement element)
        {
            string tag = element.Name.LocalName;
            string typeName = tag.Contains('.') ? string.Join(".", tag.Replace("com.google.android.gms", "android.gms").Split('.').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1))) : null;
            var type = typeName != null ? typeof(View).Assembly.GetType(typeName)
                : typeof(View).Assembly.GetType("Android.Widget." + tag) ?? typeof(View).Assembly.GetType("Android.Views." + tag);
            // Android's include and merge tags end here too, since no view type has those names,
            // though Android handles them.
            if (type == null) throw new InvalidOperationException("unknown view " + tag);
            var view = (View)Activator.CreateInstance(type);
            string Attr(XNamespace ns, string name) => (string)element.Attribute(ns + name);
            if (Attr(Device.AndroidNs, "id") is string id) view.Id = Device.Reference(id);
            view.Visibility = Attr(Device.AndroidNs, "visibility") switch { "gone" => ViewStates.Gone, "invisible" => ViewStates.Invisible, _ => ViewStates.Visible };
            if (view is Android.Widget.TextView text) text.Text = Device.Text(Attr(Device.AndroidNs, "text")) ?? "";
            if (view is Android.Widget.ProgressBar bar && Attr(Device.AndroidNs, "max") is string max) bar.Max = int.Parse(max);
            if (view is Android.Support.Design.Widget.NavigationView nav)
            {
                new MenuInflater().Inflate(Device.Reference(Attr(Device.AppNs, "menu")), nav.Menu);
                nav.Header = Inflate(Device.Reference(Attr(Device.AppNs, "headerLayout")), null, false);
                nav.AddView(nav.Header);
            }
            if (view is ViewGroup group)
                foreach (var child in element.Elements())
                    group.AddView(Build(child));
            return view;
        }
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
    }

    public interface ISubMenu : IMenu { }

    public interface IMenuItem
    {
        int ItemId { get; }
        Drawable Icon { get; }
        Java.Lang.ICharSequence TitleFormatted { get; }
        View ActionView { get; }
        IMenuItem SetChecked(bool check);
        IMenuItem SetVisible(bool visible);
        IMenuItem SetEnabled(bool enabled);
        IMenuItem SetIcon(int iconRes);
    }

    /// <summary>
    /// Inflate casts the menu to this stub's MenuBuilder, so any other IMenu fails, while Android
    /// fills any menu.
    /// </summary>
    public class MenuInflater : Java.Lang.Object
    {
        /// <summary>Adds the items of a menu resource, with their submenus, to the menu.</summary>
        public void Inflate(int menuRes, IMenu menu) => Add(Device.Xml(menuRes), (Android.Support.V7.View.Menu.MenuBuilder)menu);

        static void Add(XElement element, Android.Support.V7.View.Menu.MenuBuilder menu)
        {
            foreach (var e in element.Elements())
            {
                if (e.Name.LocalName == "group")
                {
                    // A single-checking group makes the whole menu single-checked here, and the
                    // group's other attributes are ignored. Android limits that behavior to the
                    // group's own items.
                    menu.SingleChecked |= (string)e.Attribute(Device.AndroidNs + "checkableBehavior") == "single";
                    Add(e, menu);
                    continue;
                }
                string Attr(XNamespace ns, string name) => (string)e.Attribute(ns + name);
                // Only id, title, visible, icon, showAsAction, actionViewClass and a submenu are
                // read. android:enabled and android:checked, which Android applies, are ignored.
                var item = new Android.Support.V7.View.Menu.MenuItemImpl(menu)
                {
                    ItemId = Device.Reference(Attr(Device.AndroidNs, "id")),
                    Title = Device.Text(Attr(Device.AndroidNs, "title")) ?? "",
                    IsVisible = Attr(Device.AndroidNs, "visible") != "false",
                    IsAction = (Attr(Device.AppNs, "showAsAction") ?? "never") != "never",
                };
                if (Attr(Device.AndroidNs, "icon") is string icon) item.SetIcon(Device.Reference(icon));
                if (Attr(Device.AppNs, "actionViewClass") is string viewClass)
                    item.ActionView = (View)Activator.CreateInstance(typeof(View).Assembly.GetType(string.Join(".", viewClass.Split('.').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)))));
                if (e.Element("menu") is XElement sub)
                {
                    item.SubMenu = new Android.Support.V7.View.Menu.MenuBuilder();
                    Add(sub, item.SubMenu);
                }
                menu.Items.Add(item);
            }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { None = 1, Done = 6 }
    public enum HideSoftInputFlags { None = 0 }

    public class InputMethodManager : Java.Lang.Object
    {
        /// <summary>
        /// Ignores both arguments and always returns true, while Android's manager acts on the
        /// keyboard of the given window.
        /// </summary>
        public bool HideSoftInputFromWindow(Android.OS.IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}

namespace Android.Support.V7.View.Menu
{
    using Android.Views;

    public class MenuBuilder : Java.Lang.Object, IMenu, ISubMenu
    {
        public List<MenuItemImpl> Items { get; } = new List<MenuItemImpl>();
        public bool SingleChecked;
        internal Android.Support.V7.Widget.PopupMenu.IOnMenuItemClickListener ClickListener;

        public void Dismiss() => Device.Popup = null;

        /// <summary>An item of the open popup chosen: the popup closes and its listener hears of it.</summary>
        public bool Choose(IMenuItem item)
        {
            Dismiss();
            return ClickListener?.OnMenuItemClick(item) ?? false;
        }

        public IMenuItem FindItem(int id) => All().FirstOrDefault(i => i.ItemId == id);

        /// <summary>Its items and those of its submenus.</summary>
        public IEnumerable<MenuItemImpl> All() => Items.SelectMany(i => new[] { i }.Concat(i.SubMenu?.All() ?? Enumerable.Empty<MenuItemImpl>()));
    }

    public class MenuItemImpl : Java.Lang.Object, IMenuItem
    {
        readonly MenuBuilder menu;
        internal MenuItemImpl(MenuBuilder menu) { this.menu = menu; }

        public int ItemId { get; internal set; }
        public string Title { get; internal set; }
        public bool IsVisible { get; internal set; }
        public bool IsEnabled { get; private set; } = true;
        public bool IsChecked { get; private set; }
        public bool IsAction { get; internal set; }
        public Drawable Icon { get; private set; }
        public View ActionView { get; internal set; }
        public MenuBuilder SubMenu { get; internal set; }
        public Java.Lang.ICharSequence TitleFormatted => new Java.Lang.String(Title);
        internal Action Changed;

        public IMenuItem SetChecked(bool check)
        {
            if (check && menu.SingleChecked)
                foreach (var other in menu.Items) other.IsChecked = false;
            IsChecked = check;
            return this;
        }

        public IMenuItem SetVisible(bool visible) { IsVisible = visible; Changed?.Invoke(); return this; }
        public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
        public IMenuItem SetIcon(int iconRes) { Icon = new Drawable(iconRes); Changed?.Invoke(); return this; }
    }

    /// <summary>An action item on the toolbar; its id is the menu item's.</summary>
    public class ActionMenuItemView : Android.Widget.TextView
    {
        internal MenuItemImpl Item;
        public Drawable Icon { get; private set; }
        public void SetIcon(Drawable icon) => Icon = icon;

        public override bool PerformClick()
        {
            ((Android.Support.V7.App.AppCompatActivity)Device.Top).SelectOption(Item);
            return true;
        }

        public override string Describe() => $"[{Text}] icon {Icon}";
    }

    public class MenuPopupHelper : Java.Lang.Object
    {
        readonly MenuBuilder menu;
        public MenuPopupHelper(Context context, MenuBuilder menu, View anchor) { this.menu = menu; }
        /// <summary>
        /// Does nothing in this stub, unlike Android, which then shows the icons in the popup.
        /// </summary>
        public void SetForceShowIcon(bool forceShow) { }
        public void Show() => Device.Popup = menu;
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// Handled is never read here, so an unhandled Done does nothing more, whereas Android
        /// follows it with its default action.
        /// </summary>
        public event EventHandler<EditorActionEventArgs> EditorAction;

        public class EditorActionEventArgs : EventArgs
        {
            public Android.Views.InputMethods.ImeAction ActionId { get; }
            public bool Handled { get; set; }
            public EditorActionEventArgs(Android.Views.InputMethods.ImeAction actionId) { ActionId = actionId; }
        }

        /// <summary>The keyboard's action key pressed in this view.</summary>
        public void OnEditorAction(Android.Views.InputMethods.ImeAction action) => EditorAction?.Invoke(this, new EditorActionEventArgs(action));

        public override string Describe() => $"\"{Text}\"";
    }

    public class EditText : TextView { }
    public class Button : TextView { }

    public class ImageView : View
    {
        public string Image { get; private set; } = "";
        public void SetImageBitmap(Bitmap bitmap) => Image = bitmap == null ? "" : $"bitmap {bitmap.Width}x{bitmap.Height}";
        public void SetImageResource(int resId) => Image = Device.Name(resId)?.name ?? resId.ToString();
        public override string Describe() => Image;
    }

    public class ImageButton : ImageView { }
    public class LinearLayout : ViewGroup { }
    public class FrameLayout : ViewGroup { }

    public class ProgressBar : View
    {
        int max = 100, progress;
        public int Max { get => max; set { max = Math.Max(0, value); progress = Math.Min(progress, max); } }
        public virtual int Progress { get => progress; set => progress = Math.Clamp(value, 0, Max); }
        public override string Describe() => $"{Progress}/{Max}";
    }

    public class SeekBar : ProgressBar
    {
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;
        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

        public override int Progress { get => base.Progress; set => Set(value, false); }

        void Set(int value, bool fromUser)
        {
            value = Math.Clamp(value, 0, Max);
            if (value == base.Progress) return;
            base.Progress = value;
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, value, fromUser));
        }

        /// <summary>A person drags the thumb to the value and lets go.</summary>
        public void Drag(int value)
        {
            Set(value, true);
            StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
        }

        public class ProgressChangedEventArgs : EventArgs
        {
            public SeekBar SeekBar { get; }
            public int Progress { get; }
            public bool FromUser { get; }
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
        }

        public class StopTrackingTouchEventArgs : EventArgs
        {
            public SeekBar SeekBar { get; }
            public StopTrackingTouchEventArgs(SeekBar seekBar) { SeekBar = seekBar; }
        }
    }

    public class AdapterView : ViewGroup
    {
        public class ItemSelectedEventArgs : EventArgs
        {
            public int Position { get; }
            public ItemSelectedEventArgs(int position) { Position = position; }
        }
    }

    public class ArrayAdapter : Java.Lang.Object
    {
        public List<string> Items { get; } = new List<string>();

        /// <summary>
        /// textViewResId is ignored, and SetDropDownViewResource below does nothing. Android uses
        /// both layouts for the rows.
        /// </summary>
        public static ArrayAdapter CreateFromResource(Context context, int textArrayResId, int textViewResId)
        {
            var adapter = new ArrayAdapter();
            adapter.Items.AddRange(Device.Value(textArrayResId).Elements("item").Select(i => i.Value));
            return adapter;
        }

        public void SetDropDownViewResource(int resource) { }
    }

    public class Spinner : AdapterView
    {
        /// <summary>
        /// Setting the adapter reports no selection here, whereas Android reports the first
        /// selection to ItemSelected after the first layout.
        /// </summary>
        public ArrayAdapter Adapter { get; set; }
        public int SelectedItemPosition { get; private set; }
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        /// <summary>As on Android, the listener hears of a new selection after the layout that follows it.</summary>
        public void SetSelection(int position, bool animate)
        {
            if (position == SelectedItemPosition) return;
            SelectedItemPosition = position;
            Device.Post(() => ItemSelected?.Invoke(this, new ItemSelectedEventArgs(position)));
        }

        public override string Describe() => Adapter == null ? "" : Adapter.Items[SelectedItemPosition];
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        readonly string text;
        Toast(string text) { this.text = text; }
        /// <summary>
        /// The duration is ignored and the text is printed at once, while Android shows the toast
        /// for a short or long time.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public void Show() => Device.Show("toast: " + text);
    }
}
