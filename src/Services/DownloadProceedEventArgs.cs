// ReSharper disable once CheckNamespace
using System;

namespace Draridex.AlsaliaDownloader.Services
{
    /// <summary>
    /// DownloaderService raises this at the start of each Wrap call, carrying the URL about to be
    /// fetched.
    /// </summary>
    public class DownloadProceedEventArgs : EventArgs
    {
        public DownloadProceedEventArgs(Uri link)
        {
            Link = link;
        }

        public Uri Link { get; private set; }
    }
}
