// Stand-in for ExoPlayer's data sources and caches (Com.Google.Android.Exoplayer2.Upstream,
// .Upstream.Cache, .Ext.Okhttp): what a cache holds is read from it, the rest comes through
// OkHttp and is written into the cache as it is read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Com.Google.Android.Exoplayer2.Upstream.Cache;
using Square.OkHttp3;

namespace Com.Google.Android.Exoplayer2.Upstream
{
    public class DataSpec : Java.Lang.Object
    {
        public global::Android.Net.Uri Uri { get; }
        public DataSpec(global::Android.Net.Uri uri) { Uri = uri; }
        public string Key => Uri.ToString();
    }

    public interface IDataSource
    {
        /// <summary>Opens the data; its length, or -1 when not known.</summary>
        long Open(DataSpec dataSpec);
        /// <summary>Reads into the buffer; -1 at the end.</summary>
        int Read(byte[] buffer, int offset, int length);
        void Close();
    }

    public interface IDataSourceFactory
    {
        IDataSource CreateDataSource();
    }

    public class DefaultBandwidthMeter : Java.Lang.Object { }
}

namespace Com.Google.Android.Exoplayer2.Ext.Okhttp
{
    using Com.Google.Android.Exoplayer2.Upstream;

    public class OkHttpDataSourceFactory : Java.Lang.Object, IDataSourceFactory
    {
        readonly OkHttpClient client;
        readonly string userAgent;

        public OkHttpDataSourceFactory(OkHttpClient client, string userAgent, object listener)
        {
            this.client = client;
            this.userAgent = userAgent;
        }

        public IDataSource CreateDataSource() => new OkHttpDataSource(client, userAgent);
    }

    class OkHttpDataSource : IDataSource
    {
        readonly OkHttpClient client;
        readonly string userAgent;
        Stream body;

        public OkHttpDataSource(OkHttpClient client, string userAgent) { this.client = client; this.userAgent = userAgent; }

        public long Open(DataSpec dataSpec)
        {
            var response = client.NewCall(new Request.Builder().Url(dataSpec.Uri.ToString()).Header("User-Agent", userAgent).Build()).Execute();
            // A failed status gives a plain IOException here, while ExoPlayer throws
            // InvalidResponseCodeException, a subclass of IOException that carries the code.
            if (!response.IsSuccessful) throw new Java.IO.IOException("Response code: " + response.Code);
            body = response.Body().ByteStream();
            return response.Body().ContentLength;
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            int read = body.Read(buffer, offset, length);
            return read == 0 ? -1 : read;
        }

        public void Close() => body?.Dispose();
    }
}

namespace Com.Google.Android.Exoplayer2.Upstream.Cache
{
    public interface ICache
    {
        void Release();
    }

    public interface ICacheEvictor { }

    /// <summary>Drops the least recently used keys once the cache holds more than its size.</summary>
    public class LeastRecentlyUsedCacheEvictor : Java.Lang.Object, ICacheEvictor
    {
        internal readonly long MaxBytes;
        public LeastRecentlyUsedCacheEvictor(long maxBytes) { MaxBytes = maxBytes; }
    }

    public class NoOpCacheEvictor : Java.Lang.Object, ICacheEvictor { }

    /// <summary>Each key's bytes in a file of its folder: NAME.exo when complete, NAME.part while it is written.</summary>
    public class SimpleCache : Java.Lang.Object, ICache
    {
        readonly string folder;
        readonly ICacheEvictor evictor;
        static readonly Dictionary<string, SemaphoreSlim> writers = new Dictionary<string, SemaphoreSlim>();

        public SimpleCache(Java.IO.File folder, ICacheEvictor evictor)
        {
            this.folder = folder.Path;
            this.evictor = evictor;
            Directory.CreateDirectory(this.folder);
        }

        string Name(string key) => Path.Combine(folder, Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant());
        internal string Complete(string key) => Name(key) + ".exo";
        internal string Partial(string key) => Name(key) + ".part";

        /// <summary>One writer of a key at a time; others wait, as FlagBlockOnCache asks.</summary>
        internal SemaphoreSlim Lock(string key)
        {
            lock (writers)
            {
                string name = Name(key);
                if (!writers.TryGetValue(name, out var s)) writers[name] = s = new SemaphoreSlim(1, 1);
                return s;
            }
        }

        internal void Commit(string key)
        {
            File.Move(Partial(key), Complete(key), true);
            // Eviction here runs only when a key completes, by file access time, sparing the key
            // just written; ExoPlayer's evictor removes spans as they are added.
            if (evictor is LeastRecentlyUsedCacheEvictor lru)
            {
                var files = new DirectoryInfo(folder).GetFiles("*.exo").OrderBy(f => f.LastAccessTimeUtc).ToList();
                long total = files.Sum(f => f.Length);
                foreach (var f in files.Where(f => f.FullName != Complete(key)))
                {
                    if (total <= lru.MaxBytes) break;
                    total -= f.Length;
                    f.Delete();
                }
            }
        }

        /// <summary>
        /// Release does nothing here, while ExoPlayer's SimpleCache frees its folder so that
        /// another instance may use it.
        /// </summary>
        public void Release() { }
    }

    public class CacheDataSource : Java.Lang.Object, Upstream.IDataSource
    {
        public const int FlagBlockOnCache = 1, FlagIgnoreCacheOnError = 2;

        readonly SimpleCache cache;
        readonly Upstream.IDataSource upstream;
        SemaphoreSlim held;
        string key;
        Stream cached;
        FileStream writing;

        public CacheDataSource(ICache cache, Upstream.IDataSource upstream)
        {
            this.cache = (SimpleCache)cache;
            this.upstream = upstream;
        }

        public long Open(Upstream.DataSpec dataSpec)
        {
            key = dataSpec.Key;
            // Every open here, even a read of a complete file, holds the key's lock until Close,
            // whereas ExoPlayer reads cached spans without locking.
            held = cache.Lock(key);
            held.Wait();
            try
            {
                if (File.Exists(cache.Complete(key)))
                {
                    File.SetLastAccessTimeUtc(cache.Complete(key), DateTime.UtcNow);
                    cached = File.OpenRead(cache.Complete(key));
                    return cached.Length;
                }
                long length = upstream.Open(dataSpec);
                // An earlier .part file is overwritten and fetched again from the start, while
                // ExoPlayer keeps cached spans and fetches only the missing ranges.
                writing = File.Create(cache.Partial(key));
                return length;
            }
            catch
            {
                Close();
                throw;
            }
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            if (cached != null)
            {
                int n = cached.Read(buffer, offset, length);
                return n == 0 ? -1 : n;
            }
            int read = upstream.Read(buffer, offset, length);
            if (read > 0)
            {
                writing.Write(buffer, offset, read);
                writing.Flush();
            }
            else
            {
                writing.Dispose();
                writing = null;
                cache.Commit(key);
            }
            return read;
        }

        public void Close()
        {
            cached?.Dispose();
            cached = null;
            if (writing != null)
            {
                writing.Dispose();
                writing = null;
                upstream.Close();
            }
            held?.Release();
            held = null;
        }
    }

    public class CacheDataSourceFactory : Java.Lang.Object, Upstream.IDataSourceFactory
    {
        readonly ICache cache;
        readonly Upstream.IDataSourceFactory upstream;

        /// <summary>
        /// The flags are ignored: opens always block on the key's lock, and FlagIgnoreCacheOnError
        /// has no effect, so a cache error fails the read.
        /// </summary>
        public CacheDataSourceFactory(ICache cache, Upstream.IDataSourceFactory upstreamFactory, int flags)
        {
            this.cache = cache;
            upstream = upstreamFactory;
        }

        public Upstream.IDataSource CreateDataSource() => new CacheDataSource(cache, upstream.CreateDataSource());
    }

    public static class CacheUtil
    {
        public class CachingCounters : Java.Lang.Object
        {
            public long AlreadyCachedBytes;
            public long ContentLength = -1;
        }

        /// <summary>Counts the bytes the cache holds for the spec's key; the content length when all of it is there.</summary>
        public static void GetCached(Upstream.DataSpec dataSpec, ICache cache, CachingCounters counters)
        {
            var simple = (SimpleCache)cache;
            string complete = simple.Complete(dataSpec.Key), partial = simple.Partial(dataSpec.Key);
            counters.AlreadyCachedBytes = File.Exists(complete) ? new FileInfo(complete).Length : File.Exists(partial) ? new FileInfo(partial).Length : 0;
            counters.ContentLength = File.Exists(complete) ? counters.AlreadyCachedBytes : -1;
        }

        public static void Remove(ICache cache, string key)
        {
            var simple = (SimpleCache)cache;
            File.Delete(simple.Complete(key));
            File.Delete(simple.Partial(key));
        }
    }
}
