/*
 * Runs a step-wise job described by an iterator. Each step queues callbacks on a context; the
 * driver hands each queued callback to the thread pool, then waits until the number of finished
 * callbacks reaches the running sum of yielded integers. A static semaphore caps the slots held at
 * once across all jobs. A shared count of held slots is pushed to every registered observer
 * whenever it changes. Execute drives the job on the calling thread, and BeginExecute drives it on
 * a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Draridex.AlsaliaDownloader.Utils
{
    public class AsynchronousManager
    {
        /// <summary>
        /// The observer list also serves as the lock that guards used and every update pushed to
        /// observers.
        /// </summary>
        private static IList<AsyncObserver> observers = new List<AsyncObserver>();
        /// <summary>
        /// Sixteen slots are shared by every job. A slot is taken before each dequeue attempt, and
        /// once an item is dispatched the slot is freed only when its callback finishes.
        /// </summary>
        private static Semaphore semaphore = new Semaphore(16, 16);
        /// <summary>
        /// Slots currently held, counting one held briefly by a driver that finds nothing to
        /// dispatch.
        /// </summary>
        private static int used = 0;

        public static IAsyncObserver GetObserver()
        {
            lock (observers)
            {
                // A new observer starts with the current count and removes itself from the list
                // when disposed.
                var result = new AsyncObserver(x => { lock (observers) { observers.Remove(x); } })
                {
                    WorkingThreads = used
                };
                observers.Add(result);
                return result;
            }
        }
        private static void Increment()
        {
            lock (observers)
            {
                used++;
                // Observer handlers run here, on the thread that changed the count, while the lock
                // is held. A handler that disposes its observer re-enters this lock, so the loop
                // iterates over a copy.
                observers.ToList().ForEach(x => x.WorkingThreads = used);
            }
        }

        private static void Decrement()
        {
            lock (observers)
            {
                used--;
                observers.ToList().ForEach(x => x.WorkingThreads = used);
            }
        }

        private Action<AsynchronousContext, IEnumerator<int>> Execute(
            Func<IAsynchronousContext, IEnumerator<int>> initializer)
        {
            return (context, iterator) =>
            {
                // performed counts finished callbacks and overallWaiting counts dispatched ones.
                // awaiter is the completion total the current step waits for.
                var synchronizer = new object();
                var performed = 0;
                var awaiter = 0;
                var overallWaiting = 0;
                var iterating = true;
                // Once the iterator has ended, steps go on while the context still has work, so
                // what callbacks queue during the last step runs too.
                while ((iterating = iterating && iterator.MoveNext()) || context.HasWork())
                {
                    // A yield of 0 adds nothing to the threshold but still waits at least one 100
                    // ms poll.
                    var delay = iterating ? iterator.Current : 0;
                    while (true)
                    {
                        // This blocks while all sixteen slots are held, and the slot is counted in
                        // used before anything else is checked.
                        semaphore.WaitOne();
                        lock (observers)
                        { Increment(); }
                        // A broken context ends the job at once, skipping the final wait for
                        // callbacks already dispatched.
                        if (context.IsBroken())
                        {
                            lock (observers)
                            { Decrement(); }
                            semaphore.Release();
                            return;
                        }

                        var item = context.Dequeue();
                        // An empty queue frees the slot and ends dispatch for this step.
                        if (item == null)
                        {
                            lock (observers)
                            {
                                Decrement();
                            }
                            semaphore.Release();
                            break;
                        }
                        else
                        {
                            overallWaiting++;
                            // The slot taken above passes to this work item and is released in its
                            // finally block.
                            ThreadPool.QueueUserWorkItem(x =>
                            {
                                try
                                {
                                    item.Callback();
                                }
                                catch (Exception)
                                {
                                    // A failing callback counts as completed; its exception must
                                    // not end the process.
                                }
                                finally
                                {
                                    // This runs whether or not the callback threw. performed is
                                    // raised under its own lock because several pool threads can
                                    // finish at once.
                                    lock (synchronizer)
                                    { performed++; }
                                    context.MarkCompleted(item);
                                    lock (observers)
                                    {
                                        Decrement();
                                    }
                                    semaphore.Release();
                                }

                            });
                        }
                    }
                    // Thresholds accumulate. Yields of 2 then 3 wait for 2, then 5 completions in
                    // total. After the iterator has ended, a step waits for every started item.
                    awaiter = iterating ? awaiter + delay : overallWaiting;
                    while (true)
                    {
                        Thread.Sleep(100);
                        lock (synchronizer)
                        {
                            if (performed >= awaiter || context.IsBroken()) { break; }
                        }
                    }
                }

                // Reached when the iterator has finished and the context has no work left, or is
                // broken. It waits until every dispatched item has completed.
                while (true)
                {
                    Thread.Sleep(100);
                    lock (synchronizer)
                    {
                        if (performed == overallWaiting) { break; }
                    }
                }
            };
        }

        /// <summary>
        /// The initializer is called on the calling thread, and the call returns only when the job
        /// ends.
        /// </summary>
        public void Execute<T>(Func<IAsynchronousContext, IEnumerator<int>> initializer)
        {
            var context = new AsynchronousContext();
            var iterator = initializer(context);
            var action = this.Execute(initializer);
            action(context, iterator);
        }

        /// <summary>
        /// The initializer is still called on the caller's thread, but the driving loop occupies a
        /// pool thread, so the call returns without waiting for the job.
        /// </summary>
        public void BeginExecute<T>(Func<IAsynchronousContext, IEnumerator<int>> initializer)
        {
            var context = new AsynchronousContext();
            var iterator = initializer(context);
            var action = this.Execute(initializer);
            ThreadPool.QueueUserWorkItem(x => action(context, iterator));
        }
    }

    /// <summary>
    /// Per-job queue of pending and running items. Its synchronized methods lock on the instance,
    /// so the driver, pool threads and job code can share it.
    /// </summary>
    internal class AsynchronousContext : IAsynchronousContext
    {
        private List<Action> actions = new List<Action>();
        private List<IDequeuedItem> ongoing = new List<IDequeuedItem>();
        /// <summary>
        /// The event is unset while anything is pending or running, and MarkCompleted sets it once
        /// both lists are empty.
        /// </summary>
        private ManualResetEvent completed = new ManualResetEvent(false);
        private bool isBroken = false;

        public AsynchronousContext()
        {
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Queue(Action action)
        {
            completed.Reset();
            actions.Add(action);
        }

        /// <summary>
        /// The pair runs as one action, so resultGetter gets the result on the same pool thread
        /// right after function returns. If function throws, resultGetter is not called.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Queue<T>(Func<T> function, Action<T> resultGetter)
        {
            completed.Reset();
            actions.Add(() => resultGetter(function()));
        }

        public void WaitAllCompleted()
        {
            completed.WaitOne();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Break()
        {
            isBroken = true;
        }
        
        /// <summary>
        /// Items leave in first-in, first-out order and stay in ongoing until MarkCompleted removes
        /// them; an empty queue returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IDequeuedItem Dequeue()
        {
            if (actions.Count == 0)
            {
                return null;
            }

            var action = actions[0];
            var result = new DequeuedItem { Callback = action };
            actions.RemoveAt(0);
            ongoing.Add(result);
            return result;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void MarkCompleted(IDequeuedItem item)
        {
            ongoing.Remove(item);
            // Both lists must be empty, so an action queued by a running callback keeps the event
            // unset.
            if (ongoing.Count == 0 && actions.Count == 0)
            {
                completed.Set();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsBroken()
        {
            return isBroken;
        }

        /// <summary>
        /// True while an unbroken context has items queued or running.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool HasWork()
        {
            return !isBroken && (ongoing.Count > 0 || actions.Count > 0);
        }
    }

    /// <summary>
    /// Receives the shared slot count. The setter runs under this instance's lock and raises the
    /// event on every assignment, even when the value is unchanged.
    /// </summary>
    class AsyncObserver : IAsyncObserver, IDisposable
    {
        private int workingThreads = 0;
        private Action<AsyncObserver> destroyer;

        public AsyncObserver(Action<AsyncObserver> destroyer)
        {
            this.destroyer = destroyer;
        }

        public event EventHandler WorkingThreadsChanged = null;
        protected virtual void OnWorkingThreadsChanged()
        {
            if (WorkingThreadsChanged != null)
            {
                WorkingThreadsChanged(this, EventArgs.Empty);
            }
        }

        public int WorkingThreads
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return workingThreads; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                workingThreads = value;
                OnWorkingThreadsChanged();
            }
        }

        /// <summary>
        /// Unregisters from the manager, after which the count is no longer pushed to this
        /// observer.
        /// </summary>
        public void Dispose()
        {
            destroyer(this);
        }
    }
}
