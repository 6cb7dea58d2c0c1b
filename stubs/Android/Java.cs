// Stand-in for the Java runtime types that Xamarin.Android exposes (Java.Lang, Java.IO, Java.Util).
using System;
using System.Threading;

namespace Java.Lang
{
    /// <summary>Base of the classes that Android calls back into.</summary>
    public class Object { }

    public interface ICharSequence { }

    public class String : Object, ICharSequence
    {
        readonly string value;
        public String() : this("") { }
        public String(string value) { this.value = value; }
        public override string ToString() => value;
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public string Path { get; }
        public File(string path) { Path = path; }
        public override string ToString() => Path;
    }

    public class IOException : Exception
    {
        public IOException(string message, Exception inner = null) : base(message, inner) { }
    }
}

namespace Java.Util
{
    public abstract class TimerTask : Java.Lang.Object
    {
        internal System.Threading.Timer timer;
        public abstract void Run();
        public bool Cancel()
        {
            timer?.Dispose();
            // Always returns true, while Java's cancel returns false for a one-time task that has
            // already run.
            return true;
        }
    }

    /// <summary>Runs its tasks on a worker thread, as java.util.Timer does.</summary>
    public class Timer : Java.Lang.Object
    {
        readonly object gate = new object();
        bool cancelled;
        readonly System.Collections.Generic.List<TimerTask> tasks = new System.Collections.Generic.List<TimerTask>();

        void Start(TimerTask task, long delay, long period)
        {
            lock (gate)
            {
                if (cancelled) throw new InvalidOperationException("Timer already cancelled.");
                tasks.Add(task);
                // Runs go to thread-pool threads and can overlap, where java.util.Timer runs all
                // its tasks one at a time on one thread.
                task.timer = new System.Threading.Timer(_ =>
                {
                    lock (gate) if (cancelled) return;
                    task.Run();
                }, null, delay, period <= 0 ? Timeout.Infinite : period);
            }
        }

        public void Schedule(TimerTask task, long delay) => Start(task, delay, 0);
        public void ScheduleAtFixedRate(TimerTask task, long delay, long period) => Start(task, delay, period);

        public void Cancel()
        {
            lock (gate)
            {
                cancelled = true;
                foreach (var task in tasks) task.Cancel();
            }
        }
    }
}

namespace Java.Util.Concurrent
{
    public class TimeUnit : Java.Lang.Object
    {
        public static readonly TimeUnit Seconds = new TimeUnit(1000);
        public long Milliseconds { get; }
        TimeUnit(long milliseconds) { Milliseconds = milliseconds; }
    }
}
