/*
 * Runs one delegate on a thread-pool thread and reports how it ended: Start queues Invoke, and
 * Invoke passes this object to the delegate as its listener. Completed is raised only when the
 * delegate returns normally, and any exception goes to OnFailed instead.
 */
using System;
using System.Threading;
namespace Draridex.AlsaliaDownloader.Business
{
    /// <summary>
    /// 匿名函数级的线程，用于简单的并行任务
    /// </summary>
    internal class ActionProcess : LambdaProcessBase, IProcess
    {
        /// <summary>
        /// 主体任务
        /// </summary>
        private Action<ITaskListener> action;

        public ActionProcess(Action<ITaskListener> action)
        {
            this.action = action;
        }

        #region IProcess 成员

        /// <summary>
        /// 线程执行完毕后发生的事件（是否成功不确定）
        /// </summary>
        public event EventHandler Completed;
        /// <summary>
        /// 线程执行完毕后发生的事件（是否成功不确定）
        /// </summary>
        protected virtual void OnCompleted()
        {
            // With no subscribers the event field is null, so raising it directly would throw.
            if (Completed != null)
                Completed(this, EventArgs.Empty);
        }

        /// <summary>
        /// 线程需要执行的任务
        /// </summary>
        public void Invoke()
        {
            try
            {
                action(this);
                // Completed sits inside the try, so an exception thrown by a Completed handler is
                // also handed to OnFailed.
                OnCompleted();
            }
            catch (Exception ex)
            {
                OnFailed(ex);
            }
        }

        /// <summary>
        /// 开始执行
        /// </summary>
        public void Start()
        {
            ThreadPool.QueueUserWorkItem(x => Invoke());
        }

        #endregion
    }
}
