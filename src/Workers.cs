using System;
using System.Collections.Concurrent;
using System.Threading;

namespace FenneLor;

/// background threads that run the chunks of culling jobs. Begin returns at once; Wait returns
/// when every chunk of the job has run, helping with what is left
internal static class Workers {
    public sealed class Job {
        /// the first exception that one of the job's chunks threw
        public Exception Error;
        internal Run Current;
    }

    /// one Begin of a job: indices are handed out once each, to whichever thread asks first
    internal sealed class Run {
        private readonly Job _job;
        private readonly int _count;
        private readonly Action<int> _run;
        private int _next = -1;
        private int _left;

        public Run(Job job, int count, Action<int> run) {
            _job = job;
            _count = count;
            _run = run;
            _left = count;
        }

        public void Help() {
            int i;
            while ((i = Interlocked.Increment(ref _next)) < _count) {
                try {
                    _run(i);
                } catch (Exception e) {
                    // The rest of the job still runs; the waiter reads the error.
                    Interlocked.CompareExchange(ref _job.Error, e, null);
                }
                if (Interlocked.Decrement(ref _left) == 0) lock (this) Monitor.PulseAll(this);
            }
        }

        public void Wait() {
            lock (this) {
                while (Volatile.Read(ref _left) > 0) Monitor.Wait(this);
            }
        }
    }

    public static readonly Job Entities = new();
    public static readonly Job Frame = new();

    /// the machine's cores less one, at least one
    private static readonly int Threads = Math.Max(1, Environment.ProcessorCount - 1);
    private static readonly BlockingCollection<Run> Queue = [];

    static Workers() {
        for (var i = 0; i < Threads; i++) {
            new Thread(() => {
                foreach (var run in Queue.GetConsumingEnumerable()) run.Help();
            }) { IsBackground = true, Name = $"FenneLor worker {i}" }.Start();
        }
    }

    public static void Begin(Job job, int count, Action<int> run) {
        var r = new Run(job, count, run);
        job.Current = r;
        // Each thread that takes the run helps until no index is left.
        for (var i = 0; i < Math.Min(Threads, count); i++) Queue.Add(r);
    }

    public static void Wait(Job job) {
        var r = job.Current;
        if (r == null) return;
        r.Help();
        r.Wait();
        job.Current = null;
    }
}
