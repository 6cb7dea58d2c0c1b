// Stand-in for Android's content, OS, net, util and runtime types (Android.Content, Android.OS,
// Android.Net, Android.Preferences, Android.Util, Android.Runtime) as the app calls them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Android.App;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string LayoutInflaterService = "layout_inflater";
        public const string InputMethodService = "input_method";
        public const string AudioService = "audio";
        public const string NotificationService = "notification";
        public const string SearchService = "search";

        public Java.IO.File FilesDir => new Java.IO.File(Path.Combine(Device.DataDir, "files"));
        public Java.IO.File CacheDir => new Java.IO.File(Path.Combine(Device.DataDir, "cache"));
        public string PackageName => Device.PackageName;
        public PM.PackageManager PackageManager { get; } = new PM.PackageManager();
        public Context ApplicationContext => Application.Instance;
        public Res.Resources Resources { get; } = new Res.Resources();

        public virtual object GetSystemService(string name) => name switch
        {
            LayoutInflaterService => new Android.Views.LayoutInflater(this),
            InputMethodService => new Android.Views.InputMethods.InputMethodManager(),
            AudioService => new Android.Media.AudioManager(),
            NotificationService => new NotificationManager(),
            SearchService => new SearchManager(),
            _ => null
        };

        public virtual void StartActivity(Intent intent) => Device.StartActivity(intent, null, -1);

        public ComponentName StartService(Intent intent)
        {
            // The start flags are always 0 and the start id always 1 here, while Android gives
            // each start request of a service a new, rising id.
            Device.Post(() => Device.Service(intent.ComponentType).OnStartCommand(intent, 0, 1));
            return new ComponentName(intent.ComponentType);
        }

        public ComponentName StartForegroundService(Intent intent) => StartService(intent);

        readonly List<IServiceConnection> connections = new List<IServiceConnection>();

        public bool BindService(Intent intent, IServiceConnection connection, Bind flags)
        {
            var service = Device.Service(intent.ComponentType);
            // OnBind runs on every bind here and the flags are ignored, while Android calls OnBind
            // once for matching intents and hands the same binder to later binds.
            var binder = service.OnBind(intent);
            connections.Add(connection);
            Device.Post(() => connection.OnServiceConnected(new ComponentName(intent.ComponentType), binder));
            return true;
        }

        public void UnbindService(IServiceConnection connection)
        {
            if (!connections.Remove(connection)) throw new ArgumentException("Service not registered: " + connection);
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Device.Receivers.Add((receiver, filter, this));
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            if (Device.Receivers.RemoveAll(r => r.receiver == receiver) == 0)
                throw new ArgumentException("Receiver not registered: " + receiver);
        }
    }

    public sealed class Application : Context
    {
        internal static readonly Application Instance = new Application();
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();
        public string Action { get; set; }
        public Android.Net.Uri Data { get; private set; }
        public Type ComponentType { get; }

        public Intent() { }
        public Intent(Context context, Type type) { ComponentType = type; }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri data, Context context, Type type) { Action = action; Data = data; ComponentType = type; }

        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, long value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public long GetLongExtra(string name, long fallback) => extras.TryGetValue(name, out var v) && v is long l ? l : fallback;
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public List<string> Actions { get; } = new List<string>();
        public IntentFilter(string action) { Actions.Add(action); }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Type type) { }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, Android.OS.IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    [Flags]
    public enum Bind { AutoCreate = 1 }

    public interface IDialogInterface { }

    public interface IDialogInterfaceOnClickListener
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    /// <summary>Preferences kept in the data folder, as shared_prefs/PACKAGE_preferences.xml.</summary>
    class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        static readonly object gate = new object();
        readonly Dictionary<string, string> pending = new Dictionary<string, string>();
        static string FilePath => Path.Combine(Device.DataDir, "shared_prefs", Device.PackageName + "_preferences.xml");

        /// <summary>
        /// The file is read again on every GetString and Commit, and only string entries are kept,
        /// while Android loads the file once per process and holds the values in memory.
        /// </summary>
        static Dictionary<string, string> Load() => File.Exists(FilePath)
            ? XElement.Load(FilePath).Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value)
            : new Dictionary<string, string>();

        public string GetString(string key, string defValue)
        {
            lock (gate) return Load().TryGetValue(key, out var v) ? v : defValue;
        }

        public ISharedPreferencesEditor Edit() => new SharedPreferences();

        public ISharedPreferencesEditor PutString(string key, string value) { pending[key] = value; return this; }

        public bool Commit()
        {
            lock (gate)
            {
                var values = Load();
                foreach (var p in pending) values[p.Key] = p.Value;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                new XElement("map", values.Select(v => new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(FilePath);
                return true;
            }
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object { }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple, SingleTop, SingleTask, SingleInstance }
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }
    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName;
        public long FirstInstallTime;
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The installed app's package: versionName from its manifest, the time it was first installed into the data folder.</summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            // Throws ArgumentException where Android throws PackageManager.NameNotFoundException,
            // and the flags are ignored.
            if (packageName != Device.PackageName) throw new ArgumentException("NameNotFoundException: " + packageName);
            return new PackageInfo { VersionName = (string)Device.Manifest.Attribute(Device.AndroidNs + "versionName"), FirstInstallTime = Device.FirstInstallTime };
        }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context) => new Android.Content.SharedPreferences();
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
        public void PutString(string key, string value) => values[key] = value;
        public int GetInt(string key) => values.TryGetValue(key, out var v) && v is int i ? i : 0;
        public void PutInt(string key, int value) => values[key] = value;
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// SdkInt and Release are fixed values here, not read from a device as on Android.
            /// </summary>
            public static int SdkInt => 28;
            public static string Release => "9";
        }

        public static string CpuAbi => RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 => "arm64-v8a", Architecture.X64 => "x86_64", Architecture.X86 => "x86", _ => "armeabi-v7a"
        };
        /// <summary>
        /// Manufacturer and Model come from the host machine's operating system description and
        /// name, not from a device build.
        /// </summary>
        public static string Manufacturer => RuntimeInformation.OSDescription.Split(' ')[0];
        public static string Model => System.Environment.MachineName;
    }

    public interface IBinder { }
    public class Binder : Java.Lang.Object, IBinder { }
    public class RemoteException : Exception { }

    public static class Environment
    {
        public const string DirectoryMusic = "Music";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Path.Combine(Device.DataDir, "sdcard", type));
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly System.Uri uri;
        Uri(System.Uri uri) { this.uri = uri; }
        /// <summary>
        /// System.Uri throws on a string that is not an absolute URI, while Android's Uri.Parse
        /// accepts any string without checking it.
        /// </summary>
        public static Uri Parse(string text) => new Uri(new System.Uri(text));
        public string Path => uri.AbsolutePath;
        public Builder BuildUpon() => new Builder(uri);
        public override string ToString() => uri.OriginalString;
        public override bool Equals(object obj) => obj is Uri other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();

        public class Builder
        {
            readonly UriBuilder builder;
            internal Builder(System.Uri uri) { builder = new UriBuilder(uri); }
            public Builder ClearQuery() { builder.Query = ""; return this; }
            public Uri Build() => new Uri(builder.Uri);
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Debug(string tag, string message)
        {
            Console.Error.WriteLine($"D/{tag}: {message}");
            // Always returns 0, while Android's Log.Debug returns the number of bytes written.
            return 0;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public class GeneratedEnumAttribute : Attribute { }

    /// <summary>Names the app's Resource class, whose nested classes map resource names to ids.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResourceDesignerAttribute : Attribute
    {
        public string FullName { get; }
        public bool IsApplication { get; set; }
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
    }
}

namespace Android
{
    /// <summary>The framework's own resources.</summary>
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcMediaNext = 17301538;
            public const int IcMediaPause = 17301539;
            public const int IcMediaPlay = 17301540;
            public const int IcMediaPrevious = 17301541;
        }
    }

    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}
