/*
 * Runs a stop action at most once, whether through Stop or Dispose. A null action makes both calls
 * do nothing.
 */
using System;

namespace Draridex.AlsaliaDownloader.Presentation.Models
{
    internal class WorkScopeImpl : IWorkScope
    {
        private Action stopAction;

        public WorkScopeImpl(Action stopAction)
        {
            this.stopAction = stopAction;
        }

        public void Stop()
        {
            if (this.stopAction != null)
            {
                this.stopAction();
                // Cleared only after the action returns without throwing, so a later call runs it
                // again if it threw.
                this.stopAction = null;
            }
        }

        public void Dispose()
        {
            this.Stop();
        }
    }
}
