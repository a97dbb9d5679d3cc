/*
 * Runs work off the calling thread and reports its progress by polling. Each Execute creates a
 * ManualResetEvent and a failure flag shared by its closures, then queues a poller on the thread
 * pool that, once a second until the event is set, reads the progress and maximum probers and
 * passes them to the listener or notifier, skipping reports once failure is flagged. The Action
 * overload runs the work on a second pool item and sets the event when it ends; the process
 * overloads set it from the Completed and Failed handlers and then start the process.
 */
using System;
using System.Threading;
using Draridex.AlsaliaDownloader.Business;

namespace Draridex.AlsaliaDownloader.Presentation.Models
{
    public static class AsyncExecutor
    {
        private static WaitCallback CreateProberAction(WaitHandle handle, IProgressListener listener,
            Func<bool> failureChecker, Func<double> progressProber, Func<double> maximumProber)
        {
            return state =>
                {
                    // WaitOne with a one-second timeout returns false on timeout, so the loop
                    // polls once a second and exits as soon as the event is set.
                    while (!handle.WaitOne(TimeSpan.FromSeconds(1)))
                    {
                        // The event doubles as the lock; the failure paths set the flag under the
                        // same lock, so no report starts once failure is flagged.
                        lock (handle)
                        {
                            if (!failureChecker())
                            {
                                listener.SetProgressLimits(0, maximumProber());
                                listener.SetProgress(progressProber());
                            }
                        }
                    }

                    // One more report after the event is set lets the listener show the final
                    // values, unless the work failed.
                    lock (handle)
                    {
                        if (failureChecker())
                        {
                            return;
                        }

                        listener.SetProgressLimits(0, maximumProber());
                        listener.SetProgress(progressProber());
                    }
                };
        }

        /// <summary>
        /// Same loop, with progress and maximum passed to one callback in that order.
        /// </summary>
        private static WaitCallback CreateProberAction(WaitHandle handle, Action<double, double> notifier,
            Func<bool> failureChecker, Func<double> progressProber, Func<double> maximumProber)
        {
            return state =>
                {
                    while (!handle.WaitOne(TimeSpan.FromSeconds(1)))
                    {
                        lock (handle)
                        {
                            if (!failureChecker())
                            {
                                notifier(progressProber(), maximumProber());
                            }
                        }
                    }

                    lock (handle)
                    {
                        if (failureChecker())
                        {
                            return;
                        }

                        notifier(progressProber(), maximumProber());
                    }
                };
        }

        public static void Execute(Action action, Func<double> progressProber, Func<double> maximumProber, Action<double, double> notifier, Action onSuccess, Action<Exception> onFailure)
        {
            var failure = false;
            var actionEvent = new ManualResetEvent(false);

            WaitCallback runRemoteCall = state =>
            {
                try
                {
                    try
                    {
                        action();
                        // onSuccess shares this try, so an exception it throws is also reported
                        // through onFailure.
                        onSuccess();
                    }
                    catch (Exception e)
                    {
                        lock (actionEvent)
                        {
                            failure = true;
                            // onFailure runs inside the lock, so the poller cannot report while it
                            // runs.
                            onFailure(e);
                        }
                    }
                }
                finally
                {
                    // Set on both outcomes so the poller always leaves its loop.
                    actionEvent.Set();
                }
            };

            ThreadPool.QueueUserWorkItem(CreateProberAction(actionEvent, notifier, () => failure, progressProber, maximumProber));
            ThreadPool.QueueUserWorkItem(runRemoteCall);
        }

        public static void Execute(IProcess process, IProgressListener progressListener, Func<double> progressProber, Func<double> maximumProber, Action onSuccess, Action<Exception> onFailure)
        {
            var failure = false;
            var actionEvent = new ManualResetEvent(false);

            process.Completed += (s, e) =>
            {
                lock (actionEvent)
                {
                    actionEvent.Set();
                }

                onSuccess();
                progressListener.SetComplete();
            };

            process.Failed += (s, e) =>
            {
                // Flags the failure and ends the poller, as the action overload does.
                lock (actionEvent)
                {
                    failure = true;
                    actionEvent.Set();
                }

                onFailure(e.Reason);
            };

            // Pause requests are forwarded whether or not the process can pause; SetPausable is
            // called only when CanBePaused is true.
            progressListener.PauseRequest += (s, e) => process.Pause();
            if (process.CanBePaused)
            {
                progressListener.SetPausable();
            }

            if (maximumProber == null)
            {
                // Without a maximum the limit is a constant 100, so progress is read on a 0 to 100
                // scale.
                maximumProber = () => 100;
            }

            ThreadPool.QueueUserWorkItem(CreateProberAction(actionEvent, progressListener, () => failure, progressProber, maximumProber));
            // Started after the handlers and the poller are in place, so Completed or Failed
            // raised during Start still reaches the handlers.
            process.Start();
        }

        public static void Execute<T>(IProcess<T> process, IProgressListener progressListener, Func<double> progressProber, Func<double> maximumProber, Action<T> onSuccess, Action<Exception> onFailure)
        {
            var failure = false;
            var actionEvent = new ManualResetEvent(false);

            process.Completed += (s, e) =>
            {
                lock (actionEvent)
                {
                    actionEvent.Set();
                }

                // Result is read only once Completed has fired.
                onSuccess(process.Result);
                
                progressListener.SetComplete();
            };
            process.Failed += (s, e) =>
            {
                lock (actionEvent)
                {
                    failure = true;
                    actionEvent.Set();
                }

                onFailure(e.Reason);
            };

            progressListener.PauseRequest += (s, e) => process.Pause();

            if (progressProber == null)
            {
                // Without a prober, the latest ProgressChanged value, starting at 0, is kept under
                // the event's lock and read by the poller: reports of 10 and then 40 within one
                // second show only 40.
                var progress = 0;
                process.ProgressChanged += (s, e) =>
                {
                    lock (actionEvent)
                    {
                        progress = e.Progress;
                    }
                };

                progressProber = () => { lock (actionEvent) return progress; };
            }
            if (process.CanBePaused)
            {
                progressListener.SetPausable();
            }

            if (maximumProber == null)
            {
                maximumProber = () => 100;
            }

            ThreadPool.QueueUserWorkItem(CreateProberAction(actionEvent, progressListener, () => failure, progressProber, maximumProber));
            process.Start();
        }
    }
}
