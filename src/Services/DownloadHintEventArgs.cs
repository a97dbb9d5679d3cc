/*
 * Carries the reason and the failed trial number from DownloaderService; handlers set Hint, which
 * is read back after the event returns and keeps its default if left unset.
 */
using System;

namespace Draridex.AlsaliaDownloader.Services
{
    public class DownloadHintEventArgs : EventArgs
    {
        public DownloadHintEventArgs(
            DownloadHintRequestReason reason, int numberOfTrials)
        {
            Reason = reason;
            NumberOfTrials = numberOfTrials;
        }

        public DownloadHintRequestReason Reason { get; private set; }

        public int NumberOfTrials { get; private set; }

        public DownloadHint Hint { get; set; }
    }

}
