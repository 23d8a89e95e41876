using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace RevitAddonUpdater.Tests
{
    /// <summary>
    /// One STA thread for every window in the tests: Mono's Windows Forms marshals
    /// async continuations to the first thread that made a control, as a program
    /// with a single UI thread does.
    /// </summary>
    internal static class WindowThread
    {
        private static readonly BlockingCollection<Action> Queue = Start();

        private static BlockingCollection<Action> Start()
        {
            var queue = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var work in queue.GetConsumingEnumerable())
                {
                    work();
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return queue;
        }

        /// <summary>Runs the work on the window thread and waits for it, rethrowing its failure.</summary>
        public static void Run(Action work)
        {
            ExceptionDispatchInfo failure = null;
            using (var done = new ManualResetEventSlim())
            {
                Queue.Add(() =>
                {
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        failure = ExceptionDispatchInfo.Capture(ex);
                    }
                    done.Set();
                });
                if (!done.Wait(TimeSpan.FromSeconds(60)))
                {
                    throw new TimeoutException("The window did not close.");
                }
            }
            failure?.Throw();
        }
    }
}
