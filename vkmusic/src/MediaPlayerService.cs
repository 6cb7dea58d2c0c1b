/*
 * Plays audio tracks with an ExoPlayer instance inside an Android service and exposes the controls
 * through a MediaSessionCompat. Media buttons and notification actions reach OnStartCommand as
 * intents and are routed into the session callback. The audio-focus listener and the
 * becoming-noisy receiver call that callback directly, so play, pause and stop each pass through
 * the same three handlers. Those handlers request or abandon audio focus, set the player's
 * PlayWhenReady, publish session state and metadata, and refresh the notification and foreground
 * status. OnCreate must run before any handler, because it builds the session, the HTTP source,
 * both disk caches and the player. PrepareToPlay chooses which cache backs a URI and whether the
 * URI is loaded as HLS or as a plain stream.
 */
using System;

using Android.App;
using Android.Content;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.Media;
using Android.Support.V4.Media.Session;
using Android.Util;
using Com.Google.Android.Exoplayer2;
using Com.Google.Android.Exoplayer2.Extractor;
using Com.Google.Android.Exoplayer2.Ext.Okhttp;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Source.Hls;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.Upstream;
using Com.Google.Android.Exoplayer2.Upstream.Cache;
using Java.IO;
using Java.Lang;
using Java.Util.Concurrent;
using Square.OkHttp3;
using vkmusic.Helpers;

namespace vkmusic
{
    /// <summary>
    /// The media-button filter lets button broadcasts start this service, and OnStartCommand hands
    /// them to the session.
    /// </summary>
    [Service(Exported = true), IntentFilter(new [] { "android.intent.action.MEDIA_BUTTON" })]
    public class MediaPlayerService : Service
    {
        // Created in OnCreate, so it is null before then; most handlers and IsPlaying dereference
        // it without a check.
        public Com.Google.Android.Exoplayer2.SimpleExoPlayer Mp;
        //--------------------------------------------------------
        static int NOTIFICATION_ID = 404;
        // The channel is created in OnCreate on API 26+ and is named by every notification
        // GetNotification builds.
        static string NOTIFICATION_DEFAULT_CHANNEL_ID = "default_channel";
        //--------------------------------------------------------
        //-----------
        IExtractorsFactory extractorsFactory;
        // Upstream source for both cache-backed factories in PrepareToPlay; data that is not
        // cached is fetched through it.
        public OkHttpDataSourceFactory HttpDataSourceFactory;
        //-----------
        PlayerEventListener playerEventListener;
        //-----------
        public MediaSessionCompat MediaSession;
        // Built in the constructor and registered with the session in OnCreate; the noisy receiver
        // and the focus listener also call its OnPause directly.
        public MediaSessionCompatCallback MediaSessionCallback;
        //-----------
        BecomingNoisyReceiver becomingNoisyReceiver;
        //-----------
        public MusicRepository.Track Track;
        // Created first in the constructor, but its handler is assigned only at the end of the
        // constructor, after MediaSessionCallback exists.
        private AudioFocusChangeListener audioFocusChangeListener;
        // Reused for every track, so each build carries forward any key that a later track does
        // not overwrite.
        private MediaMetadataCompat.Builder metadataBuilder;
        // The actions set in the constructor stay on the builder; each SetState call only changes
        // state, position and speed.
        private PlaybackStateCompat.Builder stateBuilder;
        //-----------
        private Android.Net.Uri currentUri;
        // cacheTmp is LRU-evicted under the cache directory, while cacheSaved under the files
        // directory is never evicted.
        public SimpleCache cacheTmp;
        public SimpleCache cacheSaved;
        //------
        private ServiceBinder mediaPlayerServiceBinder;

        // Invoked from the player listener when playback reaches its end while PlayWhenReady is
        // true.
        public Action OnCompletionListenerImpl { get; set; }
        // Invoked every time the player reports the ready state, which can happen several times
        // per track.
        public Action OnPrepareListnerImpl { get; set; }
        // Reset to false whenever PrepareToPlay loads a new URI.
        public bool IsPrepareListner;

        // Kept in a field so that OnStopImpl can abandon the same request object that play built
        // on API 26+.
        private AudioFocusRequestClass audioFocusRequest;

        // Only plain objects and delegates are built here; everything that needs the service's
        // Context waits for OnCreate.
        public MediaPlayerService()
        {
            //-----
            audioFocusChangeListener = new AudioFocusChangeListener();

            metadataBuilder = new MediaMetadataCompat.Builder();

            // These actions are what controllers and the notification are told the session
            // supports.
            stateBuilder = new PlaybackStateCompat.Builder().SetActions(PlaybackStateCompat.ActionPlay | PlaybackStateCompat.ActionPause | PlaybackStateCompat.ActionStop |
                                                                        PlaybackStateCompat.ActionPlayPause | PlaybackStateCompat.ActionSkipToPrevious | PlaybackStateCompat.ActionSkipToNext);

            //----------------------------

            mediaPlayerServiceBinder = new ServiceBinder { getServiceImpl = ()=> this };
            //------------------------------
            playerEventListener = new PlayerEventListener
            {
                OnPlayerStateChangedImpl = (playWhenReady, playbackState) =>
                {
                    // A stop moves the player to idle rather than ended, so only a track that
                    // finishes while playing counts as completion.
                    if (playWhenReady && playbackState == Com.Google.Android.Exoplayer2.IPlayer.StateEnded)
                    {
                        OnCompletionListenerImpl?.Invoke();
                    } else if(playbackState == Com.Google.Android.Exoplayer2.IPlayer.StateReady)
                    {
                        OnPrepareListnerImpl?.Invoke();
                    }
                }
            };
            //-------------------------------
            MediaSessionCallback = new MediaSessionCompatCallback
            {
                OnPlayImpl = () =>
                {
                    // A media button can ask for play before any track has been picked; there is
                    // nothing to play then.
                    if (Track == null)
                        return;

                    // API 26+ requests focus through an AudioFocusRequest object, while older
                    // versions pass the listener and the music stream.
                    AudioManager audioManager = (AudioManager)GetSystemService(AudioService);
                    AudioFocusRequest result;

                    if ((int)Build.VERSION.SdkInt >= 26)
                    {
                        AudioAttributes audioAttributes = new AudioAttributes.Builder()
                                                                .SetContentType(AudioContentType.Music)
                                                                .Build();
                        audioFocusRequest = new AudioFocusRequestClass.Builder(AudioFocus.Gain)
                                                                      .SetOnAudioFocusChangeListener(audioFocusChangeListener)
                                                                      .SetAudioAttributes(audioAttributes)
                                                                      .Build();
                        result = audioManager.RequestAudioFocus(audioFocusRequest);
                    } else
                    {
                        result = audioManager.RequestAudioFocus(audioFocusChangeListener, Stream.Music, AudioFocus.Gain);
                    }

                    // If focus is denied, nothing changes: the service is not started, the session
                    // stays inactive and the player does not play.
                    if (result == AudioFocusRequest.Granted)
                    {
                        if ((int)Build.VERSION.SdkInt >= 26)
                        {
                            // Starting the service keeps it alive after clients unbind. On 26+
                            // StartForegroundService requires a StartForeground call soon
                            // afterwards, which the StatePlaying refresh at the end of this
                            // handler supplies.
                            StartForegroundService(new Intent(this, typeof(MediaPlayerService)));
                        }
                        else
                        {
                            StartService(new Intent(this, typeof(MediaPlayerService)));
                        }

                        MediaSession.Active = true;
                        Mp.PlayWhenReady = true;
                        // Registered on each play; pause and stop unregister it inside try blocks
                        // because unregistering a receiver that is not registered throws.
                        RegisterReceiver(becomingNoisyReceiver, new IntentFilter(AudioManager.ActionAudioBecomingNoisy));

                        // Position is reported as unknown and speed as 1.
                        MediaSession.SetPlaybackState(stateBuilder.SetState(PlaybackStateCompat.StatePlaying, PlaybackStateCompat.PlaybackPositionUnknown, 1).Build());
                        // Metadata must be set before the notification refresh, because
                        // GetNotification reads the session controller's metadata description.
                        UpdateMetadataFromTrack(Track);
                        // With a URI unchanged since the last prepare this is a no-op, so a paused
                        // track resumes where it stopped.
                        PrepareToPlay(Track.UriTrack);
                        RefreshNotificationAndForegroundStatus(PlaybackStateCompat.StatePlaying);
                    }
                },
                OnPauseImpl = () =>
                {
                    // Clearing PlayWhenReady pauses the player and keeps its source and position.
                    Mp.PlayWhenReady = false;
                    try { UnregisterReceiver(becomingNoisyReceiver); } catch (System.Exception) { }

                    MediaSession.SetPlaybackState(stateBuilder.SetState(PlaybackStateCompat.StatePaused, PlaybackStateCompat.PlaybackPositionUnknown, 1).Build());
                    // The pause state posts the notification and leaves the foreground while
                    // keeping it visible.
                    RefreshNotificationAndForegroundStatus(PlaybackStateCompat.StatePaused);
                },
                OnStopImpl = () =>
                {
                    // On API 26+ focus is abandoned through the request object, which exists only
                    // after at least one play has built it; below 26 through the listener.
                    if ((int)Build.VERSION.SdkInt >= 26 && audioFocusRequest != null)
                    {
                        AudioManager am = (AudioManager)GetSystemService(AudioService);
                        am.AbandonAudioFocusRequest(audioFocusRequest);
                    }
                    else if ((int)Build.VERSION.SdkInt < 26)
                    {
                        ((AudioManager)GetSystemService(AudioService)).AbandonAudioFocus(audioFocusChangeListener);
                    }

                    try { UnregisterReceiver(becomingNoisyReceiver); } catch (System.Exception) { }
                    // The session is deactivated so it no longer claims media buttons as the
                    // active player.
                    MediaSession.Active = false;
                    Mp.PlayWhenReady = false;
                    // Stop drops the loaded source, and clearing currentUri forces the next play
                    // to prepare the track again from the start.
                    Mp.Stop();
                    currentUri = null;

                    MediaSession.SetPlaybackState(stateBuilder.SetState(PlaybackStateCompat.StateStopped, PlaybackStateCompat.PlaybackPositionUnknown, 1).Build());
                    // A stopped state takes the default branch, which leaves the foreground and
                    // removes the notification.
                    RefreshNotificationAndForegroundStatus(PlaybackStateCompat.StateStopped);
                }
            };
            //-------------------------------
            becomingNoisyReceiver = new BecomingNoisyReceiver { ReceiveImpl = (context, intent) =>
            {
                // Only the becoming-noisy action pauses playback, for example when headphones are
                // unplugged.
                if (AudioManager.ActionAudioBecomingNoisy == intent.Action)
                {
                    MediaSessionCallback.OnPause();
                }
            }};
            //-------------------------------
            audioFocusChangeListener.OnAudioFocusChangeImpl = focusChange =>
            {
                // Permanent and transient loss both pause. Gain restores full volume after ducking
                // but does not resume playback. Ducking lowers the volume to 0.3, and any other
                // value pauses.
                switch (focusChange)
                {
                    case AudioFocus.Loss:
                        {
                            MediaSessionCallback.OnPause();
                            break;
                        }
                    case AudioFocus.LossTransient:
                        {
                            // ... pausing playback for now
                            MediaSessionCallback.OnPause();
                            break;
                        }
                    case AudioFocus.Gain:
                        {
                            Mp.Volume = 1f;
                            break;
                        }
                    case AudioFocus.LossTransientCanDuck:
                        {
                            Mp.Volume = 0.3f;
                            break;
                        }
                    default:
                        {
                            MediaSessionCallback.OnPause();
                            break;
                        }
                }
            };

        }

        // Every client receives the same binder, and through it the same service instance.
        public override Android.OS.IBinder OnBind(Android.Content.Intent intent)
        {
            return mediaPlayerServiceBinder;
        }

        public override void OnCreate()
        {
            MediaSession = new MediaSessionCompat(this, "MediaPlayerService");
            // These flags make the session receive media buttons and transport controls, and its
            // callback is the shared one from the constructor.
            MediaSession.SetFlags(MediaSessionCompat.FlagHandlesMediaButtons | MediaSessionCompat.FlagHandlesTransportControls);
            MediaSession.SetCallback(MediaSessionCallback);

            var activityIntent = new Intent(this, typeof(MainActivity));
            // Request code 0 with this intent matches the pending intent that GetNotification
            // later looks up with NoCreate.
            MediaSession.SetSessionActivity(PendingIntent.GetActivity(this, 0, activityIntent, 0));

            var mediaButtonIntent = new Intent("android.intent.action.MEDIA_BUTTON",
                                               null, ApplicationContext, typeof(MediaButtonReceiver));
            // Lets the system deliver media buttons to MediaButtonReceiver, which forwards them to
            // this service's OnStartCommand.
            MediaSession.SetMediaButtonReceiver(PendingIntent.GetBroadcast(ApplicationContext, 0, mediaButtonIntent, 0));

            if ((int)Build.VERSION.SdkInt >= 26)
            {
                // Low importance keeps the player notification silent.
                var notificationChannel = new NotificationChannel(NOTIFICATION_DEFAULT_CHANNEL_ID, new Java.Lang.String("Player controls"), NotificationImportance.Low);
                NotificationManager notificationManager = (NotificationManager)GetSystemService(NotificationService);
                notificationManager.CreateNotificationChannel(notificationChannel);
            }

            // Adaptive selection picks tracks using the measured bandwidth.
            var trackSelector = new AdaptiveTrackSelection.Factory(new DefaultBandwidthMeter());

            var httpBuilder = new OkHttpClient.Builder();
            // Connect, read and write timeouts are each 30 seconds for all HTTP loads.
            httpBuilder.ConnectTimeout(30, TimeUnit.Seconds);
            httpBuilder.ReadTimeout(30, TimeUnit.Seconds);
            httpBuilder.WriteTimeout(30, TimeUnit.Seconds);
            var userAgent = ExUserAgent.Generate();
            HttpDataSourceFactory = new OkHttpDataSourceFactory(httpBuilder.Build(), userAgent.Generate(), null);

            extractorsFactory = new DefaultExtractorsFactory();

            // 104857600 bytes is 100 MiB (100 × 1024 × 1024); once that is exceeded, the least
            // recently used spans are evicted.
            cacheTmp = new SimpleCache(new File(CacheDir + "/Tmp"), new LeastRecentlyUsedCacheEvictor(104857600L));
            // The no-op evictor removes nothing, so this cache grows with everything written to
            // it.
            cacheSaved = new SimpleCache(new File(FilesDir + "/SavedAudio"), new NoOpCacheEvictor());

            // The player is created last, after the caches and HTTP factory it will read from, and
            // the listener links its state changes to the completion and prepare delegates.
            Mp = ExoPlayerFactory.NewSimpleInstance(this, new DefaultTrackSelector(trackSelector));
            Mp.AddListener(playerEventListener);
        }

        [return: GeneratedEnum]
        public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            // Routes any media-button key event in the intent to the session callback;
            // notification actions arrive here this way.
            MediaButtonReceiver.HandleIntent(MediaSession, intent);
            return base.OnStartCommand(intent, flags, startId);
        }

        public override void OnDestroy()
        {
            // Releasing the player, session and both caches frees their resources; the null checks
            // cover a destroy before OnCreate finished.
            base.OnDestroy();

            Mp?.Release();
            MediaSession?.Release();
            cacheTmp?.Release();
            cacheSaved?.Release();
        }

        // Reports the requested state, so it is true while buffering or before the track is ready.
        public bool IsPlaying()
        {
            return Mp.PlayWhenReady;
        }

        public int GetCurrentPosition()
        {
            // Returns 0 before the player exists; milliseconds are cast to int, which holds about
            // 24.8 days.
            return (int)(Mp?.CurrentPosition ?? 0);
        }

        public void SeekTo(int msec)
        {
            // Does nothing before OnCreate has created the player.
            Mp?.SeekTo(msec);
        }

        // Playing puts the service in the foreground with the notification. Paused posts the
        // notification and leaves the foreground without removing it. Any other state leaves the
        // foreground and removes the notification.
        public void RefreshNotificationAndForegroundStatus(int playbackState)
        {
            switch (playbackState)
            {
                case PlaybackStateCompat.StatePlaying:
                    StartForeground(NOTIFICATION_ID, GetNotification(playbackState));
                    break;
                case PlaybackStateCompat.StatePaused:
                    NotificationManagerCompat.From(this).Notify(NOTIFICATION_ID, GetNotification(playbackState));
                    StopForeground(false);
                    break;
                default:
                    StopForeground(true);
                    break;
            }
        }

        // Requires session metadata to be set first, since the description is read from
        // controller.Metadata.
        private Notification GetNotification(int playbackState)
        {
            var controller = MediaSession.Controller;
            var mediaMetadata = controller.Metadata;
            var description = mediaMetadata.Description;

            var builder = new NotificationCompat.Builder(this, NOTIFICATION_DEFAULT_CHANNEL_ID)
                .SetContentTitle(description.Title)
                .SetContentText(description.Description)
                .SetLargeIcon(description.IconBitmap);

            // NoCreate returns only an existing matching pending intent, or null, and does not
            // create a new one.
            PendingIntent pIntent = PendingIntent.GetActivity(this, 0,
                new Intent(this, typeof(MainActivity)), PendingIntentFlags.NoCreate);

            builder
                .SetContentIntent(pIntent)
                .SetVisibility(NotificationCompat.VisibilityPublic)
                .SetOngoing(playbackState == PlaybackStateCompat.StatePlaying);

            // Actions are indexed in order of addition: 0 previous, 1 play or pause, 2 next.
            builder.AddAction(
                new NotificationCompat.Action(Android.Resource.Drawable.IcMediaPrevious, new Java.Lang.String(), MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionSkipToPrevious)));
            // The icon shows the action a tap performs: pause while playing, play otherwise; both
            // send ActionPlayPause.
            if (playbackState == PlaybackStateCompat.StatePlaying)
            {
                builder.AddAction(
                    new NotificationCompat.Action(Android.Resource.Drawable.IcMediaPause, new Java.Lang.String(), MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionPlayPause)));
            }
            else {
                builder.AddAction(
                    new NotificationCompat.Action(Android.Resource.Drawable.IcMediaPlay, new Java.Lang.String(), MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionPlayPause)));
            }
            builder.AddAction(
                new NotificationCompat.Action(Android.Resource.Drawable.IcMediaNext, new Java.Lang.String(), MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionSkipToNext)));

            // SetShowActionsInCompactView(1, 2) shows play or pause and next in the collapsed
            // view. The cancel button sends ActionStop.
            builder.SetStyle(new Android.Support.V4.Media.App.NotificationCompat.MediaStyle()
                .SetShowActionsInCompactView(1, 2)
                .SetShowCancelButton(true)
                .SetCancelButtonIntent(MediaButtonReceiver.BuildMediaButtonPendingIntent(this, PlaybackStateCompat.ActionStop))
                .SetMediaSession(MediaSession.SessionToken)
                );
            builder.SetSmallIcon(Resource.Mipmap.ic_launcher_round);
            builder.SetColor(ContextCompat.GetColor(this, Resource.Color.mediaControlsColor));

            return builder.Build();
        }

        // Builds a media source for the URI backed by one of the two caches and prepares the
        // player with it. A URI equal to the last prepared one is skipped.
        public void PrepareToPlay(string uri)
        {
            try
            {
                Android.Net.Uri newUri = Android.Net.Uri.Parse(uri);
                // A null currentUri never equals the parsed URI, so after a stop or a failure the
                // track is always prepared again.
                if (!newUri.Equals(currentUri))
                {
                    IsPrepareListner = false;
                    currentUri = newUri;
                    DataSpec dataSpec = new DataSpec(newUri);
                    CacheUtil.CachingCounters countersTmp = new CacheUtil.CachingCounters();
                    CacheUtil.CachingCounters countersSaved = new CacheUtil.CachingCounters();
                    // GetCached counts the bytes already stored for this URI in each cache without
                    // downloading anything.
                    CacheUtil.GetCached(dataSpec, cacheTmp, countersTmp);
                    CacheUtil.GetCached(dataSpec, cacheSaved, countersSaved);

                    CacheDataSourceFactory cacheDataSourceFactory;
                    // The saved cache is read only when it already holds some bytes of this URI
                    // and at least as many as the temporary cache. Otherwise the temporary cache
                    // is used, so new downloads land in the evicting cache.
                    if ((countersSaved.AlreadyCachedBytes == 0 ) || (countersSaved.AlreadyCachedBytes < countersTmp.AlreadyCachedBytes))
                    {
                        // Saved 0 and temporary 5 MB picks this branch, as does saved 3 MB against
                        // temporary 5 MB; saved 5 MB against temporary 5 MB picks the saved cache.
                        // BlockOnCache waits for a locked span, and IgnoreCacheOnError falls back
                        // to HTTP when reading the cache fails.
                        cacheDataSourceFactory = new CacheDataSourceFactory(cacheTmp, HttpDataSourceFactory, (int)(CacheDataSource.FlagBlockOnCache | CacheDataSource.FlagIgnoreCacheOnError));
                    } else
                    {
                        cacheDataSourceFactory = new CacheDataSourceFactory(cacheSaved, HttpDataSourceFactory, (int)(CacheDataSource.FlagBlockOnCache | CacheDataSource.FlagIgnoreCacheOnError));
                    }

                    IMediaSource mediaSource;
                    // Only the path is checked, so a query string does not affect the choice; any
                    // path containing .m3u8 loads as HLS.
                    if (newUri.Path.Contains(".m3u8"))
                    {
                        mediaSource = new HlsMediaSource(newUri, cacheDataSourceFactory, null, null);
                    } else
                    {
                        mediaSource = new ExtractorMediaSource(newUri, cacheDataSourceFactory, extractorsFactory, null, null);
                    }

                    // Preparing with the new source replaces the previous one and starts from its
                    // beginning.
                    Mp.Prepare(mediaSource);
                }
            } catch (System.Exception ex)
            {
                // Any failure while parsing or preparing is only logged. The player keeps its
                // previous source; currentUri is cleared so that the next play prepares again.
                currentUri = null;
                // The exception message is logged at debug level under the full type name as tag.
                Log.Debug(GetType().FullName, ex.Message);
            }
        }

        // Writes art, title and artist into the shared builder and publishes the result to the
        // session, which the notification then reads.
        public void UpdateMetadataFromTrack(MusicRepository.Track track)
        {
            metadataBuilder.PutBitmap(MediaMetadataCompat.MetadataKeyArt, track.Icon);
            metadataBuilder.PutString(MediaMetadataCompat.MetadataKeyTitle, track.Title);
            metadataBuilder.PutString(MediaMetadataCompat.MetadataKeyArtist, track.Artist);

            MediaSession.SetMetadata(metadataBuilder.Build());
        }

        // Adapts the Java connection interface to delegates, so a client supplies lambdas for
        // connect and disconnect.
        public class ServiceConnection : Java.Lang.Object, IServiceConnection
        {
            public Action<ComponentName, IBinder> OnServiceConnectedImpl;
            public Action<ComponentName> OnServiceDisconnectedImpl;
            public MediaPlayerService.ServiceBinder playerServiceBinder;

            public void OnServiceConnected(ComponentName name, IBinder service)
            {
                OnServiceConnectedImpl?.Invoke(name, service);
            }

            public void OnServiceDisconnected(ComponentName name)
            {
                OnServiceDisconnectedImpl?.Invoke(name);
            }
        }

        // Forwards each focus change to the delegate assigned at the end of the service
        // constructor.
        public class AudioFocusChangeListener : Java.Lang.Object, AudioManager.IOnAudioFocusChangeListener
        {
            public Action<AudioFocus> OnAudioFocusChangeImpl;

            public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
            {
                OnAudioFocusChangeImpl?.Invoke(focusChange);
            }
        }

        // Passes each broadcast to the delegate; the action check happens in that delegate.
        public class BecomingNoisyReceiver : BroadcastReceiver
        {
            public Action<Context, Intent> ReceiveImpl;

            public override void OnReceive(Context context, Intent intent)
            {
                ReceiveImpl?.Invoke(context, intent);
            }
        }

        // Returns the service through a delegate that the service sets to itself when it is
        // constructed.
        public class ServiceBinder : Binder
        {
            public delegate MediaPlayerService GetServiceImpl();
            public GetServiceImpl getServiceImpl;

            public MediaPlayerService GetService()
            {
                return getServiceImpl();
            }
        }

        // Only state changes are forwarded to a delegate; every other player event is accepted and
        // ignored.
        public class PlayerEventListener : Java.Lang.Object, IPlayerEventListener
        {
            public Action<bool, int> OnPlayerStateChangedImpl;

            public void OnLoadingChanged(bool p0)
            {
            }

            public void OnPlaybackParametersChanged(PlaybackParameters p0)
            {
            }

            public void OnPlayerError(ExoPlaybackException p0)
            {

            }

            public void OnPlayerStateChanged(bool playWhenReady, int playbackState)
            {
                OnPlayerStateChangedImpl?.Invoke(playWhenReady, playbackState);
            }

            public void OnPositionDiscontinuity(int p0)
            {

            }

            public void OnRepeatModeChanged(int p0)
            {

            }

            public void OnSeekProcessed()
            {

            }

            public void OnShuffleModeEnabledChanged(bool p0)
            {

            }

            public void OnTimelineChanged(Timeline p0, Java.Lang.Object p1, int p2)
            {

            }

            public void OnTracksChanged(Com.Google.Android.Exoplayer2.Source.TrackGroupArray p0, TrackSelectionArray p1)
            {

            }

        }

        // Each transport control forwards to its delegate, and a control whose delegate is null
        // does nothing.
        public class MediaSessionCompatCallback : MediaSessionCompat.Callback
        {
            public Action OnPlayImpl { get; set; }
            public Action OnPauseImpl { get; set; }
            public Action OnStopImpl { get; set; }
            public Action OnSkipToPreviousImpl { get; set; }
            public Action OnSkipToNextImpl { get; set; }

            public override void OnPlay()
            {
                OnPlayImpl?.Invoke();
            }

            public override void OnPause()
            {
                OnPauseImpl?.Invoke();
            }

            public override void OnStop()
            {
                OnStopImpl?.Invoke();
            }

            public override void OnSkipToPrevious()
            {
                OnSkipToPreviousImpl?.Invoke();
            }

            public override void OnSkipToNext()
            {
                OnSkipToNextImpl?.Invoke();
            }
        }
    }
}
