// Stand-in for ExoPlayer's player (Com.Google.Android.Exoplayer2): it really loads the track
// through the media source's data source chain (the caches, then the network), reads the
// track's length from its WAV header, and keeps a playing clock; the sound goes nowhere, as
// there is no audio device here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using global::Android.App;
using Com.Google.Android.Exoplayer2.Source;
using Com.Google.Android.Exoplayer2.Trackselection;
using Com.Google.Android.Exoplayer2.Upstream;

namespace Com.Google.Android.Exoplayer2
{
    public interface IPlayer
    {
        const int StateIdle = 1, StateBuffering = 2, StateReady = 3, StateEnded = 4;
    }

    public interface IPlayerEventListener
    {
        void OnPlayerStateChanged(bool playWhenReady, int playbackState);
        void OnPlayerError(ExoPlaybackException error);
    }

    public class ExoPlaybackException : Exception
    {
        public ExoPlaybackException(Exception cause) : base(cause.Message, cause) { }
    }

    public class PlaybackParameters : Java.Lang.Object { }
    public class Timeline : Java.Lang.Object { }

    public static class ExoPlayerFactory
    {
        /// <summary>
        /// Both arguments are ignored here, so no track selection takes place, unlike ExoPlayer,
        /// whose player works through the given track selector.
        /// </summary>
        public static SimpleExoPlayer NewSimpleInstance(global::Android.Content.Context context, DefaultTrackSelector trackSelector) => new SimpleExoPlayer();
    }

    public class SimpleExoPlayer : Java.Lang.Object, IPlayer
    {
        readonly List<IPlayerEventListener> listeners = new List<IPlayerEventListener>();
        readonly Timer clock;
        readonly object gate = new object();
        int state = IPlayer.StateIdle, generation;
        bool playWhenReady;
        long duration = -1, position;
        DateTime runningSince;

        public float Volume { get; set; } = 1f;

        internal SimpleExoPlayer() { clock = new Timer(_ => CheckEnd(), null, 50, 50); }

        public void AddListener(IPlayerEventListener listener) => listeners.Add(listener);

        bool Running => state == IPlayer.StateReady && playWhenReady;

        /// <summary>Freezes the clock into position, before the state that runs it changes.</summary>
        void Hold()
        {
            if (Running) position = Math.Min(duration, position + (long)(DateTime.UtcNow - runningSince).TotalMilliseconds);
            runningSince = DateTime.UtcNow;
        }

        (bool, int) reported = (false, IPlayer.StateIdle);

        /// <summary>
        /// Listeners hear of each change of state or of PlayWhenReady on the app's thread: at once
        /// when the change is made there, else posted to it.
        /// </summary>
        void SetState(int newState)
        {
            state = newState;
            if (Device.IsUiThread) Report();
            else Device.Post(() => { lock (gate) Report(); });
        }

        void Report()
        {
            var now = (playWhenReady, state);
            if (now == reported) return;
            reported = now;
            foreach (var l in listeners.ToList()) l.OnPlayerStateChanged(now.playWhenReady, now.state);
        }

        public bool PlayWhenReady
        {
            get => playWhenReady;
            set
            {
                lock (gate)
                {
                    Hold();
                    playWhenReady = value;
                    SetState(state);
                }
            }
        }

        /// <summary>
        /// Duration stays -1 until the track is loaded, where ExoPlayer reports C.TIME_UNSET while
        /// the length is unknown.
        /// </summary>
        public long Duration => duration;

        public long CurrentPosition
        {
            get
            {
                lock (gate)
                    return Running ? Math.Min(duration, position + (long)(DateTime.UtcNow - runningSince).TotalMilliseconds) : position;
            }
        }

        /// <summary>Loads the whole track through the source's data source, then reports it ready.</summary>
        public void Prepare(IMediaSource source)
        {
            int mine;
            lock (gate)
            {
                mine = ++generation;
                position = 0;
                duration = -1;
                SetState(IPlayer.StateBuffering);
            }
            // The whole track is read before Ready is reported, whereas ExoPlayer reaches Ready
            // after buffering only part of it and goes on loading while it plays.
            Task.Run(() =>
            {
                try
                {
                    var data = new MemoryStream();
                    var dataSource = source.DataSourceFactory.CreateDataSource();
                    dataSource.Open(new DataSpec(source.Uri));
                    try
                    {
                        var buffer = new byte[16384];
                        int read;
                        while ((read = dataSource.Read(buffer, 0, buffer.Length)) > 0) data.Write(buffer, 0, read);
                    }
                    finally { dataSource.Close(); }
                    // Only WAV data can be timed here; any other format ends in an
                    // InvalidDataException and a player error, while ExoPlayer's extractors read
                    // many container formats.
                    long length = WavDuration(data.ToArray());
                    lock (gate)
                    {
                        if (mine != generation) return;
                        duration = length;
                        runningSince = DateTime.UtcNow;
                        SetState(IPlayer.StateReady);
                    }
                }
                catch (Exception e)
                {
                    lock (gate)
                    {
                        if (mine != generation) return;
                        SetState(IPlayer.StateIdle);
                    }
                    foreach (var l in listeners.ToList()) Device.Post(() => l.OnPlayerError(new ExoPlaybackException(e)));
                }
            });
        }

        /// <summary>The length in milliseconds of a PCM WAV file: its data size over its byte rate.</summary>
        static long WavDuration(byte[] wav)
        {
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file");
            int byteRate = 0;
            for (int at = 12; at + 8 <= wav.Length;)
            {
                string id = Encoding.ASCII.GetString(wav, at, 4);
                int size = BitConverter.ToInt32(wav, at + 4);
                if (id == "fmt ") byteRate = BitConverter.ToInt32(wav, at + 16);
                if (id == "data" && byteRate > 0) return Math.Min(size, wav.Length - at - 8) * 1000L / byteRate;
                at += 8 + size + (size & 1);
            }
            throw new InvalidDataException("WAV file without data");
        }

        void CheckEnd()
        {
            lock (gate)
            {
                if (Running && CurrentPosition >= duration)
                {
                    Hold();
                    SetState(IPlayer.StateEnded);
                }
            }
        }

        public void SeekTo(long positionMs)
        {
            lock (gate)
            {
                // A seek made before the length is known is dropped here, while ExoPlayer keeps it
                // and starts from that position once prepared.
                if (duration < 0) return;
                position = Math.Clamp(positionMs, 0, duration);
                runningSince = DateTime.UtcNow;
                if (state == IPlayer.StateEnded) state = IPlayer.StateReady;
                SetState(state);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                Hold();
                generation++;
                position = 0;
                SetState(IPlayer.StateIdle);
            }
        }

        public void Release()
        {
            Stop();
            clock.Dispose();
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Extractor
{
    public interface IExtractorsFactory { }
    public class DefaultExtractorsFactory : Java.Lang.Object, IExtractorsFactory { }
}

namespace Com.Google.Android.Exoplayer2.Source
{
    public interface IMediaSource
    {
        global::Android.Net.Uri Uri { get; }
        IDataSourceFactory DataSourceFactory { get; }
    }

    public class ExtractorMediaSource : Java.Lang.Object, IMediaSource
    {
        public global::Android.Net.Uri Uri { get; }
        public IDataSourceFactory DataSourceFactory { get; }
        public ExtractorMediaSource(global::Android.Net.Uri uri, IDataSourceFactory dataSourceFactory, Extractor.IExtractorsFactory extractorsFactory, object eventHandler, object eventListener)
        {
            Uri = uri;
            DataSourceFactory = dataSourceFactory;
        }
    }

    public class TrackGroupArray : Java.Lang.Object { }
}

namespace Com.Google.Android.Exoplayer2.Source.Hls
{
    public class HlsMediaSource : Java.Lang.Object, IMediaSource
    {
        public global::Android.Net.Uri Uri { get; }
        public IDataSourceFactory DataSourceFactory { get; }
        /// <summary>
        /// The URI is fetched as one file here, not parsed as an HLS playlist whose segments are
        /// then loaded, as ExoPlayer's HLS source does.
        /// </summary>
        public HlsMediaSource(global::Android.Net.Uri uri, IDataSourceFactory dataSourceFactory, object eventHandler, object eventListener)
        {
            Uri = uri;
            DataSourceFactory = dataSourceFactory;
        }
    }
}

namespace Com.Google.Android.Exoplayer2.Trackselection
{
    public class AdaptiveTrackSelection
    {
        public class Factory : Java.Lang.Object
        {
            public Factory(DefaultBandwidthMeter bandwidthMeter) { }
        }
    }

    public class DefaultTrackSelector : Java.Lang.Object
    {
        public DefaultTrackSelector(AdaptiveTrackSelection.Factory adaptiveTrackSelectionFactory) { }
    }

    public class TrackSelectionArray : Java.Lang.Object { }
}
