/*
 * Drives a WPF progress bar and pause button as a progress listener. The constructor resets both
 * controls and subscribes to the button's click; it touches the controls directly, so it must run
 * on their thread. Every later update is queued through the control's Dispatcher with BeginInvoke,
 * so a worker thread may call it; the call returns before the UI changes. The pause button stays
 * disabled until SetPausable. A click disables it again and raises PauseRequest, and SetComplete
 * disables both controls and detaches the click handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Draridex.AlsaliaDownloader.Presentation.Views
{
    using Models;

    internal class ProgressBarWithButtonProgressListener
        : IProgressListener
    {
        private ProgressBar progressBar;
        private Button pauseButton;
        /// <summary>
        /// The handler delegate is kept so that the same instance can be unsubscribed in
        /// SetComplete. A new lambda would not match and could not be removed.
        /// </summary>
        private RoutedEventHandler pauseClickHandler;

        public ProgressBarWithButtonProgressListener(ProgressBar progressBar, Button pauseButton)
        {
            this.progressBar = progressBar;
            this.pauseButton = pauseButton;

            pauseButton.IsEnabled = false;
            progressBar.IsEnabled = true;

            progressBar.Value = 0;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;

            this.pauseClickHandler = (object s, RoutedEventArgs e) => { this.OnPauseClick(); };
            pauseButton.Click += this.pauseClickHandler;
        }

        public event EventHandler PauseRequest;

        protected virtual void OnPauseRequest()
        {
            // With no subscribers, a pause click only disables the button.
            if (PauseRequest != null)
                this.PauseRequest(this, EventArgs.Empty);
        }

        public void SetProgress(double progress)
        {
            this.progressBar.Dispatcher.BeginInvoke(new Action(
                () => {
                    this.progressBar.Value = progress;
                }));
        }

        public void SetProgressLimits(double min, double max)
        {
            this.progressBar.Dispatcher.BeginInvoke(new Action(
                () => {
                    this.progressBar.Minimum = min;
                    this.progressBar.Maximum = max;
                }));
        }

        public void SetPausable()
        {
            this.pauseButton.Dispatcher.BeginInvoke(new Action(
                () => {
                    this.pauseButton.IsEnabled = true;
                }));
        }

        public virtual void SetComplete()
        {
            this.progressBar.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    this.progressBar.IsEnabled = false;
                }));
            this.pauseButton.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    this.pauseButton.IsEnabled = false;
                    // After this, clicks no longer raise PauseRequest. The handler is removed on
                    // the button's own thread, as every other change to it.
                    this.pauseButton.Click -= this.pauseClickHandler;
                }));
        }

        /// <summary>
        /// Runs on the button's thread from the click. PauseRequest is raised right away, before
        /// the queued disable takes effect, and the button stays disabled until SetPausable is
        /// called again.
        /// </summary>
        void OnPauseClick()
        {
            this.pauseButton.Dispatcher.BeginInvoke(new Action(
                () => {
                    this.pauseButton.IsEnabled = false;
                }));

            this.OnPauseRequest();
        }
    }
}
