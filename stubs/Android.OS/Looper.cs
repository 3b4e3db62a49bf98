// Stand-in for the Android host: the main looper, a message loop on the thread that runs it.
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.OS
{
    public sealed class Looper : Java.Lang.Object
    {
        private readonly List<Message> _Queue = new List<Message>();
        private readonly Stopwatch _Clock = Stopwatch.StartNew();
        private Thread _Thread;
        private bool _Quit;

        private Looper()
        {
        }

        public static Looper MainLooper { get; } = new Looper();

        internal bool IsCurrentThread => _Thread == Thread.CurrentThread;

        public static void PrepareMainLooper()
        {
            MainLooper._Thread = Thread.CurrentThread;
        }

        // Runs the main looper on this thread until Quit.
        public static void Loop()
        {
            // This runs the main looper whatever the calling thread, while Android runs the
            // calling thread's own looper and throws when it has none.
            MainLooper.Run();
        }

        /// <summary>
        /// Quitting the main looper works here; on Android it throws IllegalStateException, since
        /// the main thread is not allowed to quit.
        /// </summary>
        public void Quit()
        {
            lock (_Queue)
            {
                _Quit = true;
                Monitor.PulseAll(_Queue);
            }
        }

        internal bool Enqueue(Handler handler, System.Action action, long delayMillis)
        {
            lock (_Queue)
            {
                if (_Quit)
                    return false;

                var message = new Message { Handler = handler, Action = action, Due = _Clock.ElapsedMilliseconds + delayMillis };
                var index = _Queue.FindIndex(m => m.Due > message.Due);
                _Queue.Insert(index < 0 ? _Queue.Count : index, message);
                Monitor.PulseAll(_Queue);
                return true;
            }
        }

        internal void Remove(Handler handler)
        {
            lock (_Queue)
            {
                _Queue.RemoveAll(m => m.Handler == handler);
            }
        }

        private void Run()
        {
            while (true)
            {
                Message next;
                lock (_Queue)
                {
                    while (true)
                    {
                        if (_Quit)
                            return;

                        if (_Queue.Count == 0)
                        {
                            Monitor.Wait(_Queue);
                            continue;
                        }

                        var wait = _Queue[0].Due - _Clock.ElapsedMilliseconds;
                        if (wait <= 0)
                            break;

                        Monitor.Wait(_Queue, (int)wait);
                    }

                    next = _Queue[0];
                    _Queue.RemoveAt(0);
                }

                next.Action();
            }
        }

        private class Message
        {
            public Handler Handler;
            public System.Action Action;
            public long Due;
        }
    }
}
