// Stand-in for the phone's screen, fingers and UI thread: not outside code, the shared hub that
// the other stand-ins (dialogs, Device, timers) and the terminal host (stubs/DroidHost) meet in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns
{
    /// <summary>
    /// What a dialog shows goes to Out; its answer is the next input line, which Ask returns
    /// (null or empty: cancelled). The host replaces Ask with its own input loop; a test may
    /// replace it with its own answers.
    /// </summary>
    public static class Terminal
    {
        public static TextWriter Out = Console.Out;

        public static Func<string, Task<string>> Ask = text =>
        {
            Out.WriteLine(text);
            return Task.FromResult(Console.In.ReadLine());
        };
    }

    /// <summary>
    /// The UI thread: work posted here (Device.BeginInvokeOnMainThread, Device.StartTimer) runs
    /// only when the owner of the thread pumps it, the host between commands, a test while it
    /// waits.
    /// </summary>
    public static class MainThread
    {
        static readonly List<(DateTime due, Action work)> queue = new List<(DateTime, Action)>();
        static readonly SynchronizationContext context = new MainThreadContext();
        [ThreadStatic] static bool pumping;

        public static bool IsMainThread => pumping;

        public static void Post(Action work, TimeSpan delay = default)
        {
            lock (queue)
            {
                queue.Add((DateTime.UtcNow + delay, work));
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>Runs every piece of work that is due; returns how many ran.</summary>
        public static int Pump()
        {
            int ran = 0;
            bool was = pumping;
            var previous = SynchronizationContext.Current;
            pumping = true;
            // As on Android, an await begun on the UI thread goes on there.
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                while (true)
                {
                    Action work = null;
                    lock (queue)
                    {
                        int i = queue.FindIndex(q => q.due <= DateTime.UtcNow);
                        if (i < 0)
                            break;
                        work = queue[i].work;
                        queue.RemoveAt(i);
                    }
                    work();
                    ran++;
                }
            }
            finally
            {
                pumping = was;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            return ran;
        }

        /// <summary>Pumps until done() holds or the time runs out; returns done().</summary>
        public static bool RunUntil(Func<bool> done, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (true)
            {
                Pump();
                if (done())
                    return true;
                if (DateTime.UtcNow >= end)
                    return false;
                lock (queue)
                {
                    Monitor.Wait(queue, 20);
                }
            }
        }

        public static void Clear()
        {
            lock (queue)
            {
                queue.Clear();
            }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainThread.Post(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
