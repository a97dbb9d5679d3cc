/*
 * Base for processes that report failure and progress through events and keep a pause flag. Pause
 * and Resume set and clear the flag, and WasPauseRequest reads it. All three lock on the instance,
 * so callers on different threads see the same value. SetProgress is the public way to raise
 * ProgressChanged, while OnFailed is reachable only from subclasses.
 */
using System;
using System.Runtime.CompilerServices;

namespace Draridex.AlsaliaDownloader.Business
{
    public abstract class LambdaProcessBase : ITaskListener
    {
        private bool paused;

        public event EventHandler<ProcessFailedEventArgs> Failed;

        public event EventHandler<ProcessProgressEventArgs> ProgressChanged;
        
        protected virtual void OnFailed(Exception reason)
        {
            if (Failed != null)
            {
                Failed(this, new ProcessFailedEventArgs(reason));
            }
        }

        protected virtual void OnProgressChanged(int progress)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new ProcessProgressEventArgs(progress));
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Pause()
        {
            // The flag stays set until Resume clears it.
            this.paused = true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Resume()
        {
            this.paused = false;
        }

        /// <summary>
        /// This class only stores CanBePaused and never checks it, so Pause sets the flag even when
        /// this is false.
        /// </summary>
        public bool CanBePaused { get; set; }

        public void SetProgress(int progress)
        {
            this.OnProgressChanged(progress);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool WasPauseRequest()
        {
            return this.paused;
        }
    }
}
