// Stand-in for Android's audio focus (Android.Media), the support library's media session and
// controller in one process (Android.Support.V4.Media*), notifications (NotificationCompat) and
// ContextCompat.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.Media
{
    public enum AudioFocus { None = 0, Gain = 1, Loss = -1, LossTransient = -2, LossTransientCanDuck = -3 }
    public enum AudioFocusRequest { Failed = 0, Granted = 1 }
    public enum Stream { Music = 3 }
    public enum AudioContentType { Music = 2 }

    public class AudioManager : Java.Lang.Object
    {
        public const string ActionAudioBecomingNoisy = "android.media.AUDIO_BECOMING_NOISY";

        public interface IOnAudioFocusChangeListener
        {
            void OnAudioFocusChange(AudioFocus focusChange);
        }

        /// <summary>Focus is always granted here; the listener hears of later changes.</summary>
        public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass request)
        {
            // The holder is replaced without telling the earlier listener of a loss, which Android
            // does.
            Device.FocusHolder = request.Listener;
            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener listener, Stream stream, AudioFocus focus)
        {
            Device.FocusHolder = listener;
            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest AbandonAudioFocusRequest(AudioFocusRequestClass request) => AbandonAudioFocus(request.Listener);

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener listener)
        {
            if (Device.FocusHolder == listener) Device.FocusHolder = null;
            return AudioFocusRequest.Granted;
        }
    }

    public class AudioAttributes : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            public Builder SetContentType(AudioContentType type) => this;
            public AudioAttributes Build() => new AudioAttributes();
        }
    }

    public class AudioFocusRequestClass : Java.Lang.Object
    {
        internal AudioManager.IOnAudioFocusChangeListener Listener;

        public class Builder : Java.Lang.Object
        {
            readonly AudioFocusRequestClass request = new AudioFocusRequestClass();
            /// <summary>
            /// The requested kind of focus is ignored.
            /// </summary>
            public Builder(AudioFocus focusGain) { }
            public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener) { request.Listener = listener; return this; }
            public Builder SetAudioAttributes(AudioAttributes attributes) => this;
            public AudioFocusRequestClass Build() => request;
        }
    }
}

namespace Android.Support.V4.Media
{
    public class MediaDescriptionCompat : Java.Lang.Object
    {
        public string Title, Description;
        public Bitmap IconBitmap;
    }

    public class MediaMetadataCompat : Java.Lang.Object
    {
        public const string MetadataKeyArt = "android.media.metadata.ART";
        public const string MetadataKeyTitle = "android.media.metadata.TITLE";
        public const string MetadataKeyArtist = "android.media.metadata.ARTIST";

        readonly Dictionary<string, object> values;
        MediaMetadataCompat(Dictionary<string, object> values) { this.values = values; }

        /// <summary>As on Android: title, subtitle and description are the first three of title and artist that are set.</summary>
        public MediaDescriptionCompat Description
        {
            get
            {
                // Only title and artist are read here, so Description comes out null and there is
                // no subtitle; Android also draws on album, writer and other text keys.
                var texts = new[] { MetadataKeyTitle, MetadataKeyArtist }.Select(k => values.GetValueOrDefault(k) as string).Where(t => t != null).ToList();
                return new MediaDescriptionCompat
                {
                    Title = texts.ElementAtOrDefault(0), Description = texts.ElementAtOrDefault(2),
                    IconBitmap = values.GetValueOrDefault(MetadataKeyArt) as Bitmap
                };
            }
        }

        public class Builder : Java.Lang.Object
        {
            readonly Dictionary<string, object> values = new Dictionary<string, object>();
            public Builder PutBitmap(string key, Bitmap value) { values[key] = value; return this; }
            public Builder PutString(string key, string value) { values[key] = value; return this; }
            public MediaMetadataCompat Build() => new MediaMetadataCompat(new Dictionary<string, object>(values));
        }
    }
}

namespace Android.Support.V4.Media.Session
{
    public class PlaybackStateCompat : Java.Lang.Object
    {
        public const int StateStopped = 1, StatePaused = 2, StatePlaying = 3;
        public const long PlaybackPositionUnknown = -1;
        public const long ActionStop = 1, ActionPause = 2, ActionPlay = 4, ActionSkipToPrevious = 16, ActionSkipToNext = 32, ActionPlayPause = 512;

        public int State { get; private set; }

        public class Builder : Java.Lang.Object
        {
            int state;
            /// <summary>
            /// The actions are dropped, so every action counts as allowed.
            /// </summary>
            public Builder SetActions(long actions) => this;
            /// <summary>
            /// The position and speed are dropped; only the state is kept.
            /// </summary>
            public Builder SetState(int state, long position, float playbackSpeed) { this.state = state; return this; }
            public PlaybackStateCompat Build() => new PlaybackStateCompat { State = state };
        }
    }

    public class MediaSessionCompat : Java.Lang.Object
    {
        public const int FlagHandlesMediaButtons = 1, FlagHandlesTransportControls = 2;

        internal Callback callback;
        internal readonly List<MediaControllerCompat.Callback> controllerCallbacks = new List<MediaControllerCompat.Callback>();
        internal PlaybackStateCompat state;
        internal MediaMetadataCompat metadata;

        public MediaSessionCompat(Context context, string tag) { }

        public bool Active { get; set; }
        public MediaControllerCompat Controller => new MediaControllerCompat(null, this);
        public Token SessionToken { get; } = new Token();

        /// <summary>
        /// The flags, the session activity and the media button receiver are ignored.
        /// </summary>
        public void SetFlags(int flags) { }
        public void SetCallback(Callback callback) => this.callback = callback;
        public void SetSessionActivity(PendingIntent pi) { }
        public void SetMediaButtonReceiver(PendingIntent mbr) { }

        public void SetPlaybackState(PlaybackStateCompat state)
        {
            this.state = state;
            foreach (var c in controllerCallbacks.ToList()) Device.Post(() => c.OnPlaybackStateChanged(state));
        }

        public void SetMetadata(MediaMetadataCompat metadata) => this.metadata = metadata;

        /// <summary>The session's callback hears nothing more.</summary>
        public void Release()
        {
            callback = null;
            Active = false;
        }

        public class Token : Java.Lang.Object { }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnPlay() { }
            public virtual void OnPause() { }
            public virtual void OnStop() { }
            public virtual void OnSkipToNext() { }
            public virtual void OnSkipToPrevious() { }
        }
    }

    public class MediaControllerCompat : Java.Lang.Object
    {
        static readonly Dictionary<Activity, MediaControllerCompat> byActivity = new Dictionary<Activity, MediaControllerCompat>();
        readonly MediaSessionCompat session;

        public MediaControllerCompat(Context context, MediaSessionCompat session) { this.session = session; }

        public static void SetMediaController(Activity activity, MediaControllerCompat controller) => byActivity[activity] = controller;
        public static MediaControllerCompat GetMediaController(Activity activity) => activity != null && byActivity.TryGetValue(activity, out var c) ? c : null;

        public PlaybackStateCompat PlaybackState => session.state;
        public MediaMetadataCompat Metadata => session.metadata;
        public void RegisterCallback(Callback callback) => session.controllerCallbacks.Add(callback);
        public void UnregisterCallback(Callback callback) => session.controllerCallbacks.Remove(callback);
        public TransportControls GetTransportControls() => new TransportControls(session);

        /// <summary>Each call reaches the session's callback on the UI thread.</summary>
        public class TransportControls : Java.Lang.Object
        {
            readonly MediaSessionCompat session;
            internal TransportControls(MediaSessionCompat session) { this.session = session; }
            void Send(Action<MediaSessionCompat.Callback> call) => Device.Post(() => { if (session.callback != null) call(session.callback); });
            public void Play() => Send(c => c.OnPlay());
            public void Pause() => Send(c => c.OnPause());
            public void Stop() => Send(c => c.OnStop());
        }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnPlaybackStateChanged(PlaybackStateCompat state) { }
        }
    }

    /// <summary>Media buttons: intents that carry a playback action to the service that takes MEDIA_BUTTON.</summary>
    public static class MediaButtonReceiver
    {
        public const string ActionMediaButton = "android.intent.action.MEDIA_BUTTON";
        const string KeyExtra = "android.intent.extra.KEY_EVENT";

        public static PendingIntent BuildMediaButtonPendingIntent(Context context, long action)
        {
            // The intent goes straight to the first type whose IntentFilter takes MEDIA_BUTTON,
            // and if there is none, First throws; Android sends the intent to the
            // MediaButtonReceiver component and returns null if that receiver is missing.
            var service = Device.App.GetTypes().First(t => t.GetCustomAttributes(typeof(IntentFilterAttribute), false)
                .Cast<IntentFilterAttribute>().Any(f => f.Actions.Contains(ActionMediaButton)));
            return PendingIntent.ForService(context, new Intent(ActionMediaButton, null, context, service).PutExtra(KeyExtra, action));
        }

        /// <summary>Turns the intent's key into a call of the session's callback, as the session does on Android.</summary>
        public static void HandleIntent(MediaSessionCompat session, Intent intent)
        {
            if (intent?.Action != ActionMediaButton || session?.callback == null) return;
            var c = session.callback;
            // The extra holds the playback action as a long, not a KeyEvent as on Android; an
            // unknown action does nothing, and nothing is returned.
            switch (intent.GetLongExtra(KeyExtra, 0))
            {
                case PlaybackStateCompat.ActionPlayPause:
                    if (session.state?.State == PlaybackStateCompat.StatePlaying) c.OnPause(); else c.OnPlay();
                    break;
                case PlaybackStateCompat.ActionPlay: c.OnPlay(); break;
                case PlaybackStateCompat.ActionPause: c.OnPause(); break;
                case PlaybackStateCompat.ActionSkipToNext: c.OnSkipToNext(); break;
                case PlaybackStateCompat.ActionSkipToPrevious: c.OnSkipToPrevious(); break;
                case PlaybackStateCompat.ActionStop: c.OnStop(); break;
            }
        }
    }
}

namespace Android.Support.V4.App
{
    public class NotificationCompat
    {
        public const int VisibilityPublic = 1;

        public class Action : Java.Lang.Object
        {
            internal readonly int Icon;
            internal readonly PendingIntent Intent;
            /// <summary>
            /// The title is dropped.
            /// </summary>
            public Action(int icon, Java.Lang.ICharSequence title, PendingIntent intent) { Icon = icon; Intent = intent; }
        }

        public abstract class Style : Java.Lang.Object
        {
            internal PendingIntent CancelIntent;
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification notification = new Notification();
            public Builder(Context context, string channelId) { }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            /// <summary>
            /// The large icon, content intent, visibility, ongoing flag, small icon and colour are
            /// dropped; only the title, text, actions and cancel intent reach the Notification.
            /// </summary>
            public Builder SetLargeIcon(Bitmap icon) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;
            public Builder SetVisibility(int visibility) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder AddAction(Action action) { notification.Actions.Add((action.Icon, action.Intent)); return this; }
            public Builder SetStyle(Style style) { notification.CancelIntent = style.CancelIntent; return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetColor(int argb) => this;
            /// <summary>
            /// Every call returns the same Notification, so later builder calls change a
            /// notification that was already built; Android builds a new one each time.
            /// </summary>
            public Notification Build() => notification;
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();
        public void Notify(int id, Notification notification) => new NotificationManager().Notify(id, notification);
    }
}

namespace Android.Support.V4.Media.App
{
    public class NotificationCompat
    {
        public class MediaStyle : Android.Support.V4.App.NotificationCompat.Style
        {
            /// <summary>
            /// These settings are ignored; only the cancel intent is kept.
            /// </summary>
            public MediaStyle SetShowActionsInCompactView(params int[] actions) => this;
            public MediaStyle SetShowCancelButton(bool show) => this;
            public MediaStyle SetCancelButtonIntent(PendingIntent intent) { CancelIntent = intent; return this; }
            public MediaStyle SetMediaSession(Android.Support.V4.Media.Session.MediaSessionCompat.Token token) => this;
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        /// <summary>A colour of the app's values, #RRGGBB or #AARRGGBB.</summary>
        public static int GetColor(Context context, int id)
        {
            string hex = Device.Value(id).Value.Trim().TrimStart('#');
            // Only six- and eight-digit colours are read correctly; Android's #RGB and #ARGB forms
            // are not expanded here.
            return unchecked((int)Convert.ToUInt32(hex.Length == 6 ? "FF" + hex : hex, 16));
        }

        /// <summary>A permission is granted when the app's manifest asks for it.</summary>
        public static int CheckSelfPermission(Context context, string permission) =>
            Device.Manifest.Elements("uses-permission").Any(p => (string)p.Attribute(Device.AndroidNs + "name") == permission)
                ? (int)Android.Content.PM.Permission.Granted : (int)Android.Content.PM.Permission.Denied;
    }
}
