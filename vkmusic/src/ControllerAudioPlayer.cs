/*
 * Shows a playback bar for a bound MediaPlayerService and keeps it in step with playback. OnCreate
 * builds the service connection and a controller callback, and OnViewCreated then binds to the
 * service and wires the buttons. When the connection arrives, it sets `mps`, builds a
 * MediaControllerCompat over the service's media session and registers the callback. That callback
 * swaps the play/pause icon and starts or stops a one-second timer that copies the player position
 * into the seek bar. Because `mps` and `mediaController` stay null until the connection arrives,
 * the click handlers reach them through null-conditional calls.
 */
using System;

using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Android.Content;
using Android.Support.V4.Media.Session;
using Android.Views;
using Android.Widget;
using Android.Media;
using Android.Support.V4.Media;

using static vkmusic.helpers.ListnerHelper;
using Newtonsoft.Json.Linq;

namespace vkmusic
{
    public class ControllerAudioPlayer : Fragment
    {
        /// <summary>
        /// References to the bar's views. They are looked up on the hosting Activity rather than on
        /// this fragment's inflated view, and stay null until OnViewCreated runs.
        /// </summary>
        public class ViewHolder
        {
            public TextView Title;
            public SeekBar Progress;
            public LinearLayout LinearLayoutButton;
            public ImageButton PlayerPlay;
            public ImageButton PlayerClose;
            public ImageButton PlayerNext;
            public ImageButton PlayerPrev;
            public ImageButton PlayerSave;
        }
        /// <summary>
        /// Null until the service connects; handlers and timer code run before then do nothing
        /// through `?.`.
        /// </summary>
        private MediaPlayerService mps;
        /// <summary>
        /// Exists only while the last reported state was Playing; the controller callback creates
        /// it on Playing and cancels and clears it on any other state.
        /// </summary>
        private Java.Util.Timer timerUpdateProgress;
        /// <summary>
        /// Each SetTitle call replaces this with a new one-shot timer.
        /// </summary>
        private Java.Util.Timer timerUpdateTitle;
        private MediaControllerCompat.Callback controllerCallback;

        private string title;

        public ViewHolder Holder = new ViewHolder();
        private MediaPlayerService.ServiceConnection serviceConnection;

        private MediaControllerCompat mediaController;
        /// <summary>
        /// Set when BindService is called, so that OnDestroy unbinds only once.
        /// </summary>
        private bool mBound;

        public static ControllerAudioPlayer NewInstance() =>
            new ControllerAudioPlayer()
            {
                Arguments = new Bundle()
            };

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Created here because OnViewCreated passes it to BindService, and its connect handler
            // fills in `mps` and `mediaController`.
            serviceConnection = new MediaPlayerService.ServiceConnection()
            {
                OnServiceConnectedImpl = (ComponentName name, Android.OS.IBinder service) =>
                {
                    // The binder must be the service's own ServiceBinder, or this cast throws.
                    serviceConnection.playerServiceBinder = (MediaPlayerService.ServiceBinder)service;
                    mps = serviceConnection.playerServiceBinder.GetService();

                    try
                    {
                        // The controller is registered on the Activity and then read back, so this
                        // field holds the instance the Activity keeps.
                        mediaController = new MediaControllerCompat(Activity, mps.MediaSession);
                        MediaControllerCompat.SetMediaController(Activity, mediaController);
                        mediaController = MediaControllerCompat.GetMediaController(Activity);
                        // Pushes the current state through the callback once, so the icon and
                        // timer match playback before the first change event arrives.
                        controllerCallback.OnPlaybackStateChanged(mediaController.PlaybackState);
                        mediaController.RegisterCallback(controllerCallback);
                    }
                    catch (Android.OS.RemoteException)
                    {
                        // With no controller, the play/pause button does nothing; previous and
                        // next still work because they go straight to the service.
                        mediaController = null;
                    }
                    // Sets the seek bar maximum from the player's duration. IsPrepareListner gates
                    // it: the handler runs only while the flag is false and sets it to true
                    // afterwards.
                    mps.OnPrepareListnerImpl = () =>
                    {
                        if (!mps.IsPrepareListner)
                        {
                            SetDuration((int)mps.Mp.Duration);
                            mps.IsPrepareListner = true;
                        }
                    };
                },
                OnServiceDisconnectedImpl = (name) =>
                {
                    serviceConnection.playerServiceBinder = null;
                }
            };

            controllerCallback = new MediaControllerCompatCallback()
            {
                OnPlaybackStateChangedImpl = (state) =>
                {
                    if (state == null)
                        return;

                    // Only StatePlaying shows the pause icon and runs the timer; paused, stopped
                    // and every other state show the play icon.
                    if (state.State == PlaybackStateCompat.StatePlaying)
                    {
                        Holder.PlayerPlay.SetImageResource(Resource.Drawable.ic_pause);
                        // The null check keeps repeated Playing events from starting a second
                        // timer.
                        if (timerUpdateProgress == null)
                        {
                            timerUpdateProgress = new Java.Util.Timer();
                            // Runs on a timer thread with no initial delay and a 1000 ms period.
                            // The position is written to the seek bar on the UI thread.
                            timerUpdateProgress.ScheduleAtFixedRate(new TimerTask()
                            {
                                RunImpl = () =>
                                {
                                    if (mps.IsPlaying())
                                    {
                                        // Once the fragment is detached, Activity is null and the
                                        // tick is skipped.
                                        if (Activity == null)
                                            return;

                                        Activity?.RunOnUiThread(() =>
                                        {
                                            Holder.Progress.Progress = mps.GetCurrentPosition();
                                        });
                                    }
                                },
                            }, 0, 1000);
                        }
                    }
                    else
                    {
                        Holder.PlayerPlay.SetImageResource(Resource.Drawable.ic_play);
                        if (timerUpdateProgress != null)
                        {
                            timerUpdateProgress.Cancel();
                            timerUpdateProgress = null;
                        }
                    }

                }
            };
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container,
            Bundle savedInstanceState) =>
            inflater.Inflate(Resource.Layout.controller_audio_player, container, false);

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            var intent = new Intent(Activity, typeof(MediaPlayerService));
            Activity.BindService(intent, serviceConnection, Bind.AutoCreate);
            mBound = true;

            Holder.Title = (TextView)Activity.FindViewById(Resource.Id.player_title);
            Holder.Progress = (SeekBar)Activity.FindViewById(Resource.Id.player_progress);
            Holder.LinearLayoutButton = (LinearLayout)Activity.FindViewById(Resource.Id.linearLayout_button);
            Holder.PlayerPlay = (ImageButton)Activity.FindViewById(Resource.Id.player_play);
            Holder.PlayerClose = (ImageButton)Activity.FindViewById(Resource.Id.player_close);
            Holder.PlayerNext = (ImageButton)Activity.FindViewById(Resource.Id.player_next);
            Holder.PlayerPrev = (ImageButton)Activity.FindViewById(Resource.Id.player_prev);
            Holder.PlayerSave = (ImageButton)Activity.FindViewById(Resource.Id.player_save);

            Holder.Progress.ProgressChanged += (sender, e) =>
            {
                // The timer's own progress updates report FromUser false, so only drags by the
                // user seek and the timer never feeds back into SeekTo.
                if (e.FromUser)
                {
                    mps?.SeekTo(e.Progress);
                }
            };

            Holder.PlayerPlay.Click += (e, s) =>
            {
                // The choice goes by the service's IsPlaying rather than by the controller's
                // state.
                if (mps?.IsPlaying() == true)
                {
                    mediaController?.GetTransportControls().Pause();
                }
                else
                {
                    mediaController?.GetTransportControls().Play();
                }
            };

            Holder.PlayerClose.Click += (e, s) =>
            {
                // Only hides the fragment; playback goes on.
                SetVisibility(false);
            };

            Holder.PlayerPrev.SetOnClickListener(new OnClickListener()
            {
                OnClickImpl = (v) =>
                {
                    // Previous and next call the session callback delegates directly instead of
                    // going through the controller's transport controls.
                    mps?.MediaSessionCallback?.OnSkipToPreviousImpl?.Invoke();
                }
            });

            Holder.PlayerNext.SetOnClickListener(new OnClickListener()
            {
                OnClickImpl = (v) =>
                {
                    mps?.MediaSessionCallback?.OnSkipToNextImpl?.Invoke();
                }
            });
        }

        /// <summary>
        /// Sets the text at once, so it must be called on the UI thread. Selected is cleared now
        /// and set back to true one second later from a timer thread.
        /// </summary>
        public void SetTitle(string title)
        {
            this.title = title;
            Holder.Title.Text = this.title;

            Activity?.RunOnUiThread(() => Holder.Title.Selected = false);
            timerUpdateTitle = new Java.Util.Timer();
            timerUpdateTitle.Schedule(new TimerTask()
            {
                RunImpl = () =>
                {
                    if (Activity == null)
                        return;

                    Activity?.RunOnUiThread(() => Holder.Title.Selected = true);
                },
            }, 1000);
        }

        /// <summary>
        /// The fragment is looked up by the tag nameof(ControllerAudioPlayer), so it must have been
        /// added with that tag. Calling SetVisibility(false) on a bar that is already hidden leaves
        /// the transaction empty, and nothing is committed.
        /// </summary>
        public void SetVisibility(bool visibility)
        {
            var manager = FragmentManager;
            var fragment = manager.FindFragmentByTag(nameof(ControllerAudioPlayer));
            var ft = manager.BeginTransaction();
            if (visibility && fragment.IsHidden)
            {
                ft.Show(fragment);
            }
            else if (!visibility && !fragment.IsHidden)
            {
                ft.Hide(fragment);
            }
            if (!ft.IsEmpty)
            {
                ft.Commit();
            }
        }

        public override void OnResume()
        {
            base.OnResume();
            // While the bar is resumed, the volume keys control the music stream.
            Activity.VolumeControlStream = Stream.Music;
        }

        public override void OnDestroy()
        {
            // Playback is stopped when the bar is destroyed, before the callback is removed and
            // the service unbound; the progress timer goes with the bar.
            mediaController?.GetTransportControls().Stop();
            timerUpdateProgress?.Cancel();
            timerUpdateProgress = null;
            // The callback is removed from whatever controller the Activity holds at this point.
            if (MediaControllerCompat.GetMediaController(Activity) != null)
            {
                MediaControllerCompat.GetMediaController(Activity).UnregisterCallback(controllerCallback);
            }

            if (mBound)
            {
                Activity.UnbindService(serviceConnection);
                mBound = false;
            }
            base.OnDestroy();
        }

        public void SetDuration(int duration)
        {
            // Sets the seek bar range. GetCurrentPosition and SeekTo work in the same units as
            // this duration.
            Holder.Progress.Max = duration;
        }

        /// <summary>
        /// Forwards playback state changes to a delegate, so the callback can be written as a
        /// lambda.
        /// </summary>
        public class MediaControllerCompatCallback : MediaControllerCompat.Callback
        {
            public Action<PlaybackStateCompat> OnPlaybackStateChangedImpl;
            public override void OnPlaybackStateChanged(PlaybackStateCompat state)
            {
                OnPlaybackStateChangedImpl?.Invoke(state);
            }
        }

        /// <summary>
        /// Adapts a delegate to Java's TimerTask; Run is called on the timer's thread.
        /// </summary>
        private class TimerTask : Java.Util.TimerTask
        {
            public Action RunImpl;
            public override void Run()
            {
                RunImpl?.Invoke();
            }
        }
    }
}
