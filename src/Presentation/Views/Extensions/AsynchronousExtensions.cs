/*
 * Runs an action on a thread-pool thread while a work scope from IWorkAware stays open. Any
 * exception goes to the exception manager and then to a revert callback. Afterwards the scope is
 * closed and WPF is asked, on the window's dispatcher, to re-evaluate command CanExecute.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Draridex.AlsaliaDownloader.Presentation.Models;
using System.Threading;

namespace Draridex.AlsaliaDownloader.Presentation.Views.Extensions
{
    public static class AsynchronousExtensions
    {
        /// <summary>
        /// No-op reverter used by the overload that takes none, so the catch block can always call
        /// reverter.
        /// </summary>
        static private Action defaultRevertAction = () => { };

        public static void ExecuteAsynchronously(
            this Window context,
            IExceptionManager exceptionManager,
            Action action,
            IWorkAware workAware)
        {
            context.ExecuteAsynchronously(
                exceptionManager,
                action,
                workAware,
                defaultRevertAction);
        }

        public static void ExecuteAsynchronously(
            this Window context,
            IExceptionManager exceptionManager,
            Action action,
            IWorkAware workAware,
            Action reverter)
        {
            // The scope starts on the calling thread before queuing, so the work counts as started
            // even before the pool picks the item up.
            IWorkScope workScope = workAware.StartWork();

            ThreadPool.QueueUserWorkItem(
                state =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        exceptionManager.Manage(ex);
                        // Runs only after a failure, and only after the exception has been
                        // reported.
                        reverter();
                    }
                    finally
                    {
                        workScope.Stop();
                        workScope.Dispose();

                        // The requery is posted through the dispatcher because this code runs on a
                        // pool thread; posting it after the scope closes lets command states
                        // reflect that the work has ended.
                        context.Dispatcher.BeginInvoke(
                            (Action)
                            (() =>
                            {
                                CommandManager.InvalidateRequerySuggested();
                            }));
                    }
                });
        }
    }
}
