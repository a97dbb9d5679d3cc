/*
 * Defines three event payloads for processes: the typed result of a completed run, the exception
 * that made a run fail, and an integer progress value. Each value is passed to the constructor and
 * exposed through a property with a private setter, so it cannot change after the arguments are
 * created.
 */
using System;

namespace Draridex.AlsaliaDownloader.Business
{
    public class ProcessCompletedEventArgs<T>
        : EventArgs
    {
        #region Constructors
        public ProcessCompletedEventArgs(T result)
        {
            Result = result;
        }
        #endregion

        #region Properties
        public T Result
        {
            get;
            private set;
        }
        #endregion
    }
    public class ProcessFailedEventArgs
        : EventArgs
    {
        #region Constructors
        public ProcessFailedEventArgs(Exception reason)
        {
            Reason = reason;
        }
        #endregion

        #region Properties
        public Exception Reason
        {
            get;
            private set;
        }
        #endregion
    }
    public class ProcessProgressEventArgs
        : EventArgs
    {
        #region Constructors
        public ProcessProgressEventArgs(int progress)
        {
            Progress = progress;
        }
        #endregion

        #region Properties
        public int Progress
        {
            get;
            private set;
        }
        #endregion
    }
}
