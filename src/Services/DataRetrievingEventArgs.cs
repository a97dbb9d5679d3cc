using System;

namespace Draridex.AlsaliaDownloader.Services
{
    /// <summary>
    /// Raised as a downloader starts a request.
    /// </summary>
    public class DataRetrievingEventArgs : EventArgs
    {
        public DataRetrievingEventArgs(Uri request)
        {
            this.Request = request;
        }

        public Uri Request { get; private set; }
    }
}
