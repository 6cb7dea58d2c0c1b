// Stand-in for Android's activities, services, notifications and pending intents (Android.App)
// and the support library's AppCompatActivity, ActionBar, drawer toggle and AlertDialog.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public string[] Actions { get; }
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
    }

    public class Activity : Context
    {
        internal Activity caller;
        internal int requestCode = -1;
        internal Result resultCode = Result.Canceled;
        internal Intent resultData;
        internal bool resumed;

        public Intent Intent { get; internal set; }
        /// <summary>The window's root: the content view goes into it.</summary>
        public ViewGroup Window { get; } = new Android.Widget.FrameLayout();
        public LayoutInflater LayoutInflater => new LayoutInflater(this);
        public ComponentName ComponentName => new ComponentName(GetType());
        public Android.Media.Stream VolumeControlStream { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;
        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnBackPressed() => Finish();

        internal void PerformCreate() { OnCreate(null); OnStart(); }
        internal virtual void PerformResume() { resumed = true; OnResume(); }
        internal void PerformPause() { resumed = false; OnPause(); }
        internal void PerformStop() => OnStop();
        internal virtual void PerformDestroy() => OnDestroy();
        internal virtual void InvalidateOptionsMenu() { }
        internal void DeliverResult(int code, Result result, Intent data) => OnActivityResult(code, result, data);

        public void SetContentView(int layoutId) => LayoutInflater.Inflate(layoutId, Window, true);
        public View FindViewById(int id) => Window.FindViewById(id);
        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public override void StartActivity(Intent intent) => Device.StartActivity(intent, this, -1);
        public void StartActivityForResult(Intent intent, int requestCode) => Device.StartActivity(intent, this, requestCode);

        public void SetResult(Result resultCode, Intent data)
        {
            // The result is stored only when the posted action runs, while Android's SetResult
            // records it at once.
            Device.Post(() => { this.resultCode = resultCode; resultData = data; });
        }

        public void Finish() => Device.Finish(this);

        public void RunOnUiThread(Action action)
        {
            if (Device.IsUiThread) action();
            else Device.Post(action);
        }
    }

    public enum StartCommandResult { NotSticky = 2, Sticky = 1 }
    [Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    public abstract class Service : Context
    {
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public virtual void OnDestroy() { }

        int foregroundId;

        public void StartForeground(int id, Notification notification)
        {
            foregroundId = id;
            new NotificationManager().Notify(id, notification);
        }

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification) new NotificationManager().Cancel(foregroundId);
        }
    }

    /// <summary>A built notification: what the device shows and the actions it can press.</summary>
    public class Notification : Java.Lang.Object
    {
        public string Title, Text;
        public List<(int icon, PendingIntent intent)> Actions = new List<(int, PendingIntent)>();
        public PendingIntent CancelIntent;
    }

    public enum NotificationImportance { Low = 2, Default = 3 }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, Java.Lang.ICharSequence name, NotificationImportance importance) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing in this stub, while Android registers the channel with the system; the
        /// NotificationChannel constructor likewise keeps none of its arguments.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }

        public void Notify(int id, Notification notification)
        {
            lock (Device.Notifications) Device.Notifications[id] = notification;
            Device.Show($"notification: {notification.Title} - {notification.Text}");
        }

        public void Cancel(int id)
        {
            lock (Device.Notifications) Device.Notifications.Remove(id);
        }
    }

    [Flags]
    public enum PendingIntentFlags { NoCreate = 0x20000000 }

    /// <summary>An intent kept for later: Send() starts the activity, service or broadcast it holds.</summary>
    public class PendingIntent : Java.Lang.Object
    {
        static readonly Dictionary<string, PendingIntent> made = new Dictionary<string, PendingIntent>();
        readonly Action send;
        PendingIntent(Action send) { this.send = send; }

        static PendingIntent Get(string key, int flags, Func<PendingIntent> make)
        {
            lock (made)
            {
                if (made.TryGetValue(key, out var found)) return found;
                // Only NoCreate is read from the flags; Android also acts on flags such as
                // UpdateCurrent and CancelCurrent, which change or replace an existing
                // PendingIntent, and those are ignored here.
                if ((flags & (int)PendingIntentFlags.NoCreate) != 0) return null;
                return made[key] = make();
            }
        }

        /// <summary>
        /// The key holds only the component type and request code, so two intents that differ just
        /// in action or data share one PendingIntent here, while Android also compares action,
        /// data, type and categories.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, int flags) =>
            Get($"activity:{intent.ComponentType}:{requestCode}", flags, () => new PendingIntent(() => context.StartActivity(intent)));

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            GetActivity(context, requestCode, intent, (int)flags);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, int flags) =>
            Get($"broadcast:{intent.Action}:{intent.ComponentType}:{requestCode}", flags, () => new PendingIntent(() => Device.Broadcast(intent)));

        /// <summary>An intent that starts a service, as the media button receiver makes them.</summary>
        public static PendingIntent ForService(Context context, Intent intent) => new PendingIntent(() => context.StartService(intent));

        public void Send() => send();
    }

    public class SearchableInfo : Java.Lang.Object { }

    public class SearchManager : Java.Lang.Object
    {
        /// <summary>
        /// Always returns a new SearchableInfo, while Android returns null for a component that
        /// declares no searchable configuration.
        /// </summary>
        public SearchableInfo GetSearchableInfo(ComponentName componentName) => new SearchableInfo();
    }
}

namespace Android.Support.V7.App
{
    using View = Android.Views.View;
    using Android.App;
    using Android.Support.V4.App;

    public class ActionBar : Java.Lang.Object
    {
        readonly Android.Support.V7.Widget.Toolbar toolbar;
        internal ActionBar(Android.Support.V7.Widget.Toolbar toolbar) { this.toolbar = toolbar; }
        public string Title { get => toolbar.Title; set => toolbar.Title = value; }
        public Java.Lang.ICharSequence TitleFormatted { get => new Java.Lang.String(toolbar.Title); set => toolbar.Title = value?.ToString(); }
    }

    public class AppCompatActivity : FragmentActivity
    {
        Android.Support.V7.Widget.Toolbar toolbar;
        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            this.toolbar = toolbar;
            SupportActionBar = new ActionBar(toolbar);
        }

        /// <summary>The options menu: the activity's and each shown fragment's items; the action items go on the toolbar.</summary>
        public IMenu OptionsMenu { get; private set; }

        internal override void InvalidateOptionsMenu()
        {
            var menu = new Android.Support.V7.View.Menu.MenuBuilder();
            OnCreateOptionsMenu(menu);
            foreach (var fragment in SupportFragmentManager.Shown.Where(f => f.HasOptionsMenu))
                fragment.OnCreateOptionsMenu(menu, new MenuInflater());
            OptionsMenu = menu;
            toolbar?.ShowActions(menu);
        }

        /// <summary>An item of the options menu chosen: the activity first, then each fragment that has options.</summary>
        public bool SelectOption(IMenuItem item) =>
            OnOptionsItemSelected(item) || SupportFragmentManager.Shown.Where(f => f.HasOptionsMenu).Any(f => f.OnOptionsItemSelected(item));
    }

    public class ActionBarDrawerToggle : Java.Lang.Object, Android.Support.V4.Widget.DrawerLayout.IDrawerListener
    {
        public ActionBarDrawerToggle(Activity activity, Android.Support.V4.Widget.DrawerLayout drawer, Android.Support.V7.Widget.Toolbar toolbar, int openRes, int closeRes) { }
        /// <summary>
        /// Empty here, while Android updates the toolbar's drawer indicator to match whether the
        /// drawer is open; the constructor likewise ignores all its arguments.
        /// </summary>
        public void SyncState() { }
    }

    public class AlertDialog : Java.Lang.Object, IDialogInterface
    {
        public View View;
        public readonly Dictionary<string, (string text, IDialogInterfaceOnClickListener listener)> Buttons = new Dictionary<string, (string, IDialogInterfaceOnClickListener)>();

        public void Show()
        {
            Device.Dialog = this;
            Device.Show("dialog: " + string.Join(" / ", Buttons.Select(b => $"{b.Key}: {b.Value.text}")));
        }

        /// <summary>A button pressed: the dialog closes and its listener is called.</summary>
        public void Press(string which)
        {
            Device.Dialog = null;
            Buttons[which].listener?.OnClick(this, which == "positive" ? -1 : -2);
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog = new AlertDialog();
            public Builder(Context context) { }
            public Builder SetView(View view) { dialog.View = view; return this; }
            public Builder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener) { dialog.Buttons["positive"] = (text, listener); return this; }
            public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) { dialog.Buttons["negative"] = (text, listener); return this; }
            public AlertDialog Create() => dialog;
        }
    }
}
