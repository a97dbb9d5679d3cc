/*
 * Wraps a function as a process that runs either on the calling thread through Invoke or on a
 * thread-pool thread through Start. It passes itself to the function as the task listener.
 */
using System;
using System.Threading;

namespace Draridex.AlsaliaDownloader.Business
{
    public class FunctionProcess<T>
        : LambdaProcessBase, IProcess<T>
    {
        #region Events
        public event EventHandler<ProcessCompletedEventArgs<T>> Completed;
        #endregion

        #region Constructors
        public FunctionProcess(Func<ITaskListener, T> action)
        {
            this.action = action;
        }
        #endregion

        #region Methods
        protected virtual void OnCompleted(T result)
        {
            if (this.Completed != null)
                this.Completed(this, new ProcessCompletedEventArgs<T>(result));
        }
        /// <summary>
        /// Exceptions from the function are not rethrown: OnFailed reports them and default(T) is
        /// returned, so a null or zero result can mean failure.
        /// </summary>
        public T Invoke()
        {
            try
            {
                T result = this.action(this);
                this.OnCompleted(result);

                return result;
            }
            catch (Exception reason)
            {
                this.OnFailed(reason);

                return default(T);
            }
        }
        /// <summary>
        /// Returns at once, and the field is assigned only after Invoke finishes. Completed
        /// handlers therefore run while Result is still unset, and should take the value from their
        /// event arguments.
        /// </summary>
        public void Start()
        {
            ThreadPool.QueueUserWorkItem(
                x => this.result = this.Invoke());
        }
        #endregion

        #region Properties
        public T Result
        {
            get
            {
                return this.result;
            }
        }
        #endregion

        #region Fields
        private Func<ITaskListener, T> action;
        private T result;
        #endregion
    }
}
