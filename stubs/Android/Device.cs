// Stand-in for an Android device and the system services it runs an app on: its data folder,
// the installed app (its assembly, manifest and packed resources), the UI thread, the activity
// stack, the services, broadcast receivers, notifications and what the screen shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Linq;
using Android.Content;

namespace Android.App
{
    public static class Device
    {
        public static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        public static readonly XNamespace AppNs = "http://schemas.android.com/apk/res-auto";

        public static string DataDir { get; private set; }
        public static Assembly App { get; private set; }
        public static XElement Manifest { get; private set; }
        public static string PackageName => (string)Manifest.Attribute("package");
        public static long FirstInstallTime { get; private set; }

        /// <summary>What the device shows as it happens: toasts, dialogs, notifications, intents sent to other apps, crashes.</summary>
        public static event Action<string> Shown;
        public static void Show(string text) => Shown?.Invoke(text);

        public static readonly List<Activity> Activities = new List<Activity>();
        public static Activity Top => Activities.LastOrDefault();
        internal static readonly Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
        internal static readonly List<(BroadcastReceiver receiver, IntentFilter filter, Context context)> Receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();
        public static readonly SortedDictionary<int, Notification> Notifications = new SortedDictionary<int, Notification>();
        public static Android.Support.V7.App.AlertDialog Dialog { get; internal set; }
        public static Android.Support.V7.View.Menu.MenuBuilder Popup { get; internal set; }
        internal static Android.Media.AudioManager.IOnAudioFocusChangeListener FocusHolder;

        // ---------------- the UI thread ----------------

        /// <summary>A UI thread and its queue; the app's actions run there one at a time.</summary>
        sealed class Looper
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
            public readonly Thread Thread;
            public int Busy;

            public Looper()
            {
                Thread = new Thread(Loop) { IsBackground = true, Name = "main" };
                Thread.Start();
            }

            void Loop()
            {
                foreach (var action in Queue.GetConsumingEnumerable())
                {
                    // An uncaught exception from a posted action is only reported through Show,
                    // and the loop goes on to the next action. On Android, an uncaught exception
                    // on the main thread ends the app's process.
                    try { action(); }
                    catch (Exception e) { Show($"crash: {e.GetType().Name}: {e.Message}\n{e.StackTrace}"); }
                    finally { Interlocked.Decrement(ref Busy); }
                }
            }
        }

        static Looper looper;

        public static bool IsUiThread => Thread.CurrentThread == looper.Thread;

        public static void Post(Action action)
        {
            var current = looper;
            Interlocked.Increment(ref current.Busy);
            try { current.Queue.Add(action); }
            catch (InvalidOperationException) { Interlocked.Decrement(ref current.Busy); }
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public static void Run(Action action)
        {
            if (IsUiThread) { action(); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            if (!done.Wait(TimeSpan.FromMinutes(1))) throw new TimeoutException("the UI thread did not answer within a minute");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static T Run<T>(Func<T> func)
        {
            T result = default;
            Run(() => { result = func(); });
            return result;
        }

        /// <summary>True when the UI thread has nothing queued or running.</summary>
        public static bool Idle => Volatile.Read(ref looper.Busy) == 0;

        // ---------------- installing and launching ----------------

        /// <summary>Installs the app into the data folder (made if new) and starts the UI thread.</summary>
        public static void Install(string dataDir, Assembly app)
        {
            DataDir = Path.GetFullPath(dataDir);
            App = app;
            Directory.CreateDirectory(Path.Combine(DataDir, "files"));
            Directory.CreateDirectory(Path.Combine(DataDir, "cache"));
            Directory.CreateDirectory(Path.Combine(DataDir, "Documents"));
            // The app's database lives in MyDocuments, which is $HOME/Documents.
            Environment.SetEnvironmentVariable("HOME", DataDir);
            using (var stream = app.GetManifestResourceStream("AndroidManifest.xml"))
                Manifest = XElement.Load(stream);
            string installed = Path.Combine(DataDir, "install_time");
            if (!File.Exists(installed))
                File.WriteAllText(installed, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
            FirstInstallTime = long.Parse(File.ReadAllText(installed));
            resources = null;
            Activities.Clear(); Services.Clear(); Receivers.Clear(); Notifications.Clear();
            Dialog = null; Popup = null; FocusHolder = null;
            looper?.Queue.CompleteAdding();
            looper = new Looper();
        }

        /// <summary>Ends the app: its activities and services are destroyed.</summary>
        public static void Stop()
        {
            Run(() =>
            {
                foreach (var activity in Enumerable.Reverse(Activities).ToList())
                {
                    Activities.Remove(activity);
                    activity.PerformDestroy();
                }
                foreach (var service in Services.Values.ToList()) service.OnDestroy();
                Services.Clear();
            });
        }

        /// <summary>Starts an activity of the app by its class name, or the manifest's launcher activity.</summary>
        public static void Launch(string activity = null)
        {
            activity ??= Manifest.Descendants("activity").First(a => a.Descendants("category").Any(c => (string)c.Attribute(AndroidNs + "name") == "android.intent.category.LAUNCHER")).Attribute(AndroidNs + "name").Value;
            var type = App.GetTypes().First(t => t.FullName == activity || t.Name == activity);
            StartActivity(new Intent(null, type), null, -1);
        }

        internal static void StartActivity(Intent intent, Activity caller, int requestCode)
        {
            Post(() =>
            {
                var type = intent.ComponentType;
                if (type == null)
                {
                    // An intent without a component type is never matched against this app's own
                    // activities. Android resolves such an implicit intent against the intent
                    // filters of all installed apps, this one included.
                    Show($"intent to another app: {intent.Action} {intent.Data}");
                    return;
                }
                var attribute = type.GetCustomAttribute<ActivityAttribute>();
                // A singleTop activity already on top is left as it is, and the new intent is
                // dropped. Android instead hands that intent to the existing instance through
                // OnNewIntent.
                if (attribute?.LaunchMode == Android.Content.PM.LaunchMode.SingleTop && Top?.GetType() == type)
                    return;
                var activity = (Activity)Activator.CreateInstance(type);
                activity.Intent = intent;
                activity.caller = caller;
                activity.requestCode = requestCode;
                var previous = Top;
                previous?.PerformPause();
                Activities.Add(activity);
                activity.PerformCreate();
                if (Activities.Contains(activity) && Top == activity)
                    activity.PerformResume();
                previous?.PerformStop();
            });
        }

        internal static void Finish(Activity activity)
        {
            Post(() =>
            {
                if (!Activities.Contains(activity)) return;
                bool top = Top == activity;
                if (top) activity.PerformPause();
                Activities.Remove(activity);
                if (activity.caller != null && activity.requestCode >= 0 && Activities.Contains(activity.caller))
                    activity.caller.DeliverResult(activity.requestCode, activity.resultCode, activity.resultData);
                if (top) Top?.PerformResume();
                activity.PerformStop();
                activity.PerformDestroy();
            });
        }

        // ---------------- resources ----------------

        static Dictionary<string, Dictionary<string, int>> resources;

        /// <summary>The app's resource ids by type ("id", "layout", ...) and name, from the class its ResourceDesignerAttribute names.</summary>
        static Dictionary<string, Dictionary<string, int>> Resources()
        {
            if (resources != null) return resources;
            var designer = App.GetCustomAttribute<Android.Runtime.ResourceDesignerAttribute>();
            return resources = App.GetType(designer.FullName).GetNestedTypes().ToDictionary(t => t.Name.ToLowerInvariant(),
                t => t.GetFields().Where(f => f.IsLiteral).ToDictionary(f => f.Name, f => (int)f.GetRawConstantValue()));
        }

        public static int Id(string type, string name) =>
            Resources()[type].TryGetValue(name, out int id) ? id : throw new ArgumentException($"no {type} resource {name}");

        /// <summary>The type and name of a resource id, or null.</summary>
        public static (string type, string name)? Name(int id)
        {
            foreach (var type in Resources())
                foreach (var entry in type.Value)
                    if (entry.Value == id) return (type.Key, entry.Key);
            return null;
        }

        /// <summary>A reference such as @string/open, @+id/toolbar or @layout/x as an id.</summary>
        public static int Reference(string reference)
        {
            var parts = reference.TrimStart('@', '+').Split('/');
            return Id(parts[0], parts[1]);
        }

        public static Stream Open(string path) => App.GetManifestResourceStream(path) ?? throw new FileNotFoundException(path);

        public static XElement Xml(int id)
        {
            var (type, name) = Name(id) ?? throw new ArgumentException($"no resource {id}");
            using var stream = Open($"{type}/{name}.xml");
            return XElement.Load(stream);
        }

        /// <summary>A value from the app's values/*.xml files (string, color, string-array, style) by id.</summary>
        public static XElement Value(int id)
        {
            var (type, name) = Name(id).Value;
            string tag = type == "array" ? "string-array" : type;
            // Only files directly under values/ are searched, so qualified folders such as
            // values-ru are never used. Android picks the values folder that best matches the
            // device configuration.
            foreach (var file in App.GetManifestResourceNames().Where(n => n.StartsWith("values/")))
            {
                using var stream = Open(file);
                var found = XElement.Load(stream).Elements(tag).FirstOrDefault(e => (string)e.Attribute("name") == name);
                if (found != null) return found;
            }
            throw new ArgumentException($"no {type} value {name}");
        }

        /// <summary>Text as a layout or menu gives it: literal, or @string/name.</summary>
        public static string Text(string text) => text != null && text.StartsWith("@string/") ? Value(Reference(text)).Value : text;

        // ---------------- system events ----------------

        public static void Broadcast(Intent intent)
        {
            foreach (var (receiver, filter, context) in Receivers.ToList())
                if (filter.Actions.Contains(intent.Action))
                    Post(() => receiver.OnReceive(context, intent));
        }

        /// <summary>An audio focus change, as another app taking or giving back the sound would cause.</summary>
        public static void AudioFocus(Android.Media.AudioFocus change)
        {
            var holder = FocusHolder;
            if (holder != null) Post(() => holder.OnAudioFocusChange(change));
        }

        internal static Service Service(Type type)
        {
            if (!Services.TryGetValue(type, out var service))
            {
                Services[type] = service = (Service)Activator.CreateInstance(type);
                service.OnCreate();
            }
            return service;
        }
    }
}
