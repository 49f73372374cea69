// Part of the phone stand-in: the phone's UI thread. It runs posted work on the thread that made it and counts the
// running async void handlers, so that the phone can wait for them after each input line.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace PhoneStandIn
{
    public class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> work = new BlockingCollection<(SendOrPostCallback, object)>();
        readonly Thread thread = Thread.CurrentThread;
        int running;

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state) => work.Add((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (!IsCurrent)
            {
                throw new InvalidOperationException("Send from another thread");
            }
            d(state);
        }

        public override void OperationStarted() => Interlocked.Increment(ref running);

        public override void OperationCompleted() => Interlocked.Decrement(ref running);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs posted work until no handler is running or <paramref name="waiting"/> says that input is awaited.</summary>
        public void RunUntilIdle(Func<bool> waiting)
        {
            while (true)
            {
                while (work.TryTake(out var item))
                {
                    Run(item);
                }
                if (Volatile.Read(ref running) == 0 || waiting())
                {
                    return;
                }
                if (work.TryTake(out var next, 50))
                {
                    Run(next);
                }
            }
        }

        static void Run((SendOrPostCallback callback, object state) item)
        {
            try
            {
                item.callback(item.state);
            }
            catch (Exception ex)
            {
                Console.WriteLine("(app crashed) " + ex);
            }
        }
    }
}
