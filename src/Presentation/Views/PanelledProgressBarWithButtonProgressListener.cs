/*
 * Extends the progress-bar listener so that a surrounding panel is shown when the listener is
 * created and collapsed when progress completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Draridex.AlsaliaDownloader.Presentation.Views
{
    class PanelledProgressBarWithButtonProgressListener
        : ProgressBarWithButtonProgressListener
    {
        #region Constructors
        public PanelledProgressBarWithButtonProgressListener(Panel panel, ProgressBar progressBar, Button pauseButton)
            : base(progressBar, pauseButton)
        {
            // This runs on the constructing thread, which must be the thread that owns the panel.
            this.panel = panel;
            this.panel.Visibility = Visibility.Visible;
        }
        #endregion

        #region Methods
        public override void SetComplete()
        {
            base.SetComplete();

            // The collapse is queued on the panel's dispatcher so it runs on the panel's own
            // thread, and the method returns before the panel is hidden.
            this.panel.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    this.panel.Visibility = Visibility.Collapsed;
                }),
                DispatcherPriority.Normal,
                new Object[] {});
        }
        #endregion

        #region Fields
        private Panel panel;
        #endregion
    }
}
