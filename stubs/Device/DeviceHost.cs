// The host example: the stand-in device's part in starting the app. It installs the app into a
// data folder, launches an activity, prints what the screen shows and carries out a person's
// commands (typing, taps, scrolls, menus, dialogs, the notification, media keys, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Media;
using Android.Support.Design.Widget;
using Android.Support.V4.Media.Session;
using Android.Support.V4.View;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.View.Menu;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;

namespace Host
{
    public class DeviceHost : IDisposable
    {
        readonly List<string> events = new List<string>();

        /// <summary>Each event as it happens: toasts, dialogs, notifications, intents to other apps, crashes.</summary>
        public event Action<string> Event;

        public DeviceHost(string dataDir)
        {
            Device.Install(dataDir, typeof(vkmusic.MainActivity).Assembly);
            Device.Shown += Shown;
        }

        void Shown(string text)
        {
            lock (events) events.Add(text);
            Event?.Invoke(text);
        }

        public IReadOnlyList<string> Events { get { lock (events) return events.ToList(); } }

        public void Dispose()
        {
            Device.Stop();
            Device.Shown -= Shown;
        }

        public void Launch(string activity = null)
        {
            Device.Launch(activity);
            Settle();
        }

        /// <summary>Waits until the UI thread has had nothing to do for a moment, five seconds at most.</summary>
        static void Settle()
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            for (int quiet = 0; quiet < 5 && DateTime.UtcNow < until; Thread.Sleep(20))
                quiet = Device.Idle ? quiet + 1 : 0;
        }

        static int Id(string name) => Device.Id("id", name);

        static string Name(View view) => view.Id == -1 ? null : Device.Name(view.Id)?.name;

        static T Find<T>(string name) where T : View =>
            Device.Top?.FindViewById(Id(name)) as T ?? throw new ArgumentException($"no {typeof(T).Name} {name} on screen");

        static RecyclerView.ViewHolder Row(string list, int n) =>
            Find<RecyclerView>(list).Row(n) ?? throw new ArgumentException($"{list} has no row {n}");

        // ---------------- the screen ----------------

        /// <summary>The top activity as text: title and actions, shown views with ids, rows, the open drawer, popup and dialog.</summary>
        public string Screen() => Device.Run(() =>
        {
            var top = Device.Top;
            if (top == null) return "(no activity)";
            var text = new StringBuilder($"== {top.GetType().Name}\n");
            Walk(top.Window, text, "");
            if (Device.Popup != null)
                text.Append("popup:").Append(string.Concat(Device.Popup.Items.Select(i => $" {Device.Name(i.ItemId)?.name}{(i.IsEnabled ? "" : " (disabled)")} \"{i.Title}\";"))).Append('\n');
            if (Device.Dialog != null)
                text.Append("dialog: ").Append(Texts(Device.Dialog.View)).Append(string.Concat(Device.Dialog.Buttons.Select(b => $" [{b.Key}: {b.Value.text}]"))).Append('\n');
            lock (Device.Notifications)
                foreach (var n in Device.Notifications)
                    text.Append($"notification {n.Key}: {n.Value.Title} - {n.Value.Text}\n");
            return text.ToString();
        });

        static string Texts(View view) => view is ViewGroup g ? string.Join(" ", g.Children.Select(Texts).Where(t => t.Length > 0)) : view is TextView t ? t.Text : "";

        static void Walk(View view, StringBuilder text, string indent)
        {
            if (view.Visibility != ViewStates.Visible) return;
            string name = Name(view);
            if (name != null)
            {
                text.Append($"{indent}{name} {view.GetType().Name} {view.Describe()}".TrimEnd()).Append('\n');
                indent += "  ";
            }
            switch (view)
            {
                case RecyclerView list:
                    foreach (var row in list.Children.Select((v, i) => (v, i)))
                        text.Append($"{indent}row {list.FirstRow + row.i}: {Line(row.v)}\n");
                    return;
                case NavigationView nav:
                    if (!((DrawerLayout)nav.Parent).IsDrawerOpen(GravityCompat.Start)) return;
                    foreach (var item in ((MenuBuilder)nav.Menu).Items)
                        text.Append($"{indent}{(item.IsChecked ? "[x]" : "[ ]")} {Device.Name(item.ItemId)?.name} \"{item.Title}\"\n");
                    break;
            }
            if (view is ViewGroup group)
                foreach (var child in group.Children.ToList())
                    Walk(child, text, indent);
        }

        /// <summary>A row's shown views with ids, on one line.</summary>
        static string Line(View view)
        {
            var parts = new List<string>();
            void Add(View v)
            {
                if (v.Visibility != ViewStates.Visible) return;
                if (Name(v) is string n) parts.Add(v.Describe().Length > 0 ? $"{n}={v.Describe()}" : n);
                if (v is ViewGroup g) foreach (var c in g.Children) Add(c);
            }
            Add(view);
            if (view.Background != 0) parts.Add("highlighted");
            return string.Join(" ", parts);
        }

        // ---------------- commands ----------------

        /// <summary>Carries out one command line; what it prints, or an error line.</summary>
        public string Do(string line)
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "";
            string Rest(int from) => string.Join(' ', words.Skip(from));
            try
            {
                switch (words[0])
                {
                    case "screen": return Screen();
                    case "wait":
                        bool seconds = words.Length > 2 && double.TryParse(words[^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
                        string wanted = seconds ? string.Join(' ', words.Skip(1).SkipLast(1)) : Rest(1);
                        return Wait(wanted, seconds ? double.Parse(words[^1], System.Globalization.CultureInfo.InvariantCulture) : 10) ? "" : $"error: not seen: {wanted}";
                }
                Device.Run(() => Command(words, Rest));
                Settle();
                return "";
            }
            catch (Exception e)
            {
                return "error: " + e.Message;
            }
        }

        static void Command(string[] words, Func<int, string> rest)
        {
            var top = Device.Top ?? throw new InvalidOperationException("no activity");
            switch (words[0])
            {
                case "type": Find<EditText>(words[1]).Text = rest(2); break;
                case "click" when words.Length > 2:
                    (Row(words[4], int.Parse(words[5])).ItemView.FindViewById(Id(words[1])) ?? throw new ArgumentException($"no {words[1]} in the row")).PerformClick();
                    break;
                case "click": Find<View>(words[1]).PerformClick(); break;
                case "ime": Find<TextView>(words[1]).OnEditorAction(Android.Views.InputMethods.ImeAction.Done); break;
                case "row": Row(words[1], int.Parse(words[2])).ItemView.PerformClick(); break;
                case "scroll": Find<RecyclerView>(words[1]).ScrollTo(int.Parse(words[2])); break;
                case "refresh": Find<SwipeRefreshLayout>(words[1]).Pull(); break;
                case "drawer": Find<DrawerLayout>("drawerlayout").OpenDrawer(GravityCompat.Start); break;
                case "nav":
                    var nav = Find<NavigationView>("nav_view");
                    nav.Listener.OnNavigationItemSelected(nav.Menu.FindItem(Id(words[1])));
                    break;
                case "option":
                    var activity = (AppCompatActivity)top;
                    var option = (MenuItemImpl)activity.OptionsMenu?.FindItem(Id(words[1])) ?? throw new ArgumentException("no option " + words[1]);
                    activity.SelectOption(option);
                    break;
                case "popup":
                    var popup = Device.Popup ?? throw new InvalidOperationException("no popup menu open");
                    var item = (MenuItemImpl)popup.FindItem(Id(words[1]));
                    if (item == null || !item.IsEnabled) throw new ArgumentException($"{words[1]} can't be chosen");
                    popup.Choose(item);
                    break;
                case "dialog": (Device.Dialog ?? throw new InvalidOperationException("no dialog open")).Press(words[1]); break;
                case "seek": Find<SeekBar>(words[1]).Drag(int.Parse(words[2])); break;
                case "select": Find<Spinner>(words[1]).SetSelection(int.Parse(words[2]), false); break;
                case "search": ((SearchView)((AppCompatActivity)top).OptionsMenu.FindItem(Id("action_search")).ActionView).Submit(rest(1)); break;
                case "notify":
                    Notification shown;
                    lock (Device.Notifications) shown = Device.Notifications.Values.LastOrDefault() ?? throw new InvalidOperationException("no notification");
                    int[] icons = words[1] switch
                    {
                        "previous" => new[] { Android.Resource.Drawable.IcMediaPrevious },
                        "playpause" => new[] { Android.Resource.Drawable.IcMediaPause, Android.Resource.Drawable.IcMediaPlay },
                        "next" => new[] { Android.Resource.Drawable.IcMediaNext },
                        _ => new int[0]
                    };
                    (words[1] == "stop" ? shown.CancelIntent : shown.Actions.First(a => icons.Contains(a.icon)).intent).Send();
                    break;
                case "media":
                    long action = words[1] switch
                    {
                        "playpause" => PlaybackStateCompat.ActionPlayPause, "play" => PlaybackStateCompat.ActionPlay, "pause" => PlaybackStateCompat.ActionPause,
                        "next" => PlaybackStateCompat.ActionSkipToNext, "previous" => PlaybackStateCompat.ActionSkipToPrevious, "stop" => PlaybackStateCompat.ActionStop,
                        _ => throw new ArgumentException("no media key " + words[1])
                    };
                    MediaButtonReceiver.BuildMediaButtonPendingIntent(top, action).Send();
                    break;
                case "noisy": Device.Broadcast(new Intent(AudioManager.ActionAudioBecomingNoisy)); break;
                case "focus":
                    Device.AudioFocus(words[1] switch
                    {
                        "loss" => AudioFocus.Loss, "transient" => AudioFocus.LossTransient, "duck" => AudioFocus.LossTransientCanDuck, "gain" => AudioFocus.Gain,
                        _ => throw new ArgumentException("no focus change " + words[1])
                    });
                    break;
                case "back" when Device.Popup != null: Device.Popup.Dismiss(); break;
                case "back": top.OnBackPressed(); break;
                default: throw new ArgumentException("unknown command " + words[0]);
            }
        }

        /// <summary>Waits until the screen or an event shows the text.</summary>
        public bool Wait(string text, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                if (Events.Any(e => e.Contains(text)) || Screen().Contains(text)) return true;
                Thread.Sleep(50);
            } while (DateTime.UtcNow < until);
            return false;
        }
    }
}
