// Stand-in for Eto.Forms (Application, UI queue and the one console reader); not Eto's code.
using System.Collections.Concurrent;

namespace Eto.Forms
{
    public class Application
    {
        public static Application Instance { get; } = new Application();
        readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        /// <summary>The thread that last read input or ran the queue: the one the user works on.</summary>
        internal Thread UiThread { get; set; }

        public void AsyncInvoke(Action action)
        {
            if (action != null) queue.Enqueue(action);
        }

        /// <summary>Runs the work queued so far on the calling thread (work it queues waits for the next call).</summary>
        public void RunIteration()
        {
            UiThread = Thread.CurrentThread;
            int n = queue.Count;
            while (n-- > 0 && queue.TryDequeue(out var a)) a();
        }
    }

    internal static class StandInConsole
    {
        static readonly object gate = new object();
        static Task<string> pending;
        static TextReader pendingReader;

        /// <summary>One line of input; null at end of input or when stopWaiting() turns true. Runs the UI queue while waiting.</summary>
        public static string ReadLine(Func<bool> stopWaiting = null)
        {
            while (true)
            {
                Application.Instance.RunIteration();
                if (stopWaiting != null && stopWaiting()) return null;
                Task<string> t;
                lock (gate)
                {
                    var reader = Console.In;
                    if (pending == null || pendingReader != reader)
                    {
                        pendingReader = reader;
                        pending = Task.Run(() => reader.ReadLine());
                    }
                    t = pending;
                }
                if (!t.Wait(20)) continue;
                lock (gate) { if (pending == t) pending = null; }
                return t.Result;
            }
        }

        /// <summary>Drives the most recently shown open non-modal window with `#N` / `#N=value` (`#` reprints, `#Esc` closes); false if the line is not for a window or none is open.</summary>
        public static bool TryDriveOpenWindow(string line) => WindowConsole.TryDrive(line);
    }
}
