using System;

namespace Draridex.AlsaliaDownloader.Services
{
    /// <summary>
    /// Raised as a downloader has read a reply: the bytes received and the proxy, as
    /// "address:port", that carried them.
    /// </summary>
    public class DataRetrievedEventArgs : EventArgs
    {
        public DataRetrievedEventArgs(Uri request, long amountOfData, string proxy)
        {
            this.Request = request;
            this.AmountOfData = amountOfData;
            this.Proxy = proxy;
        }

        public Uri Request { get; private set; }

        public long AmountOfData { get; private set; }

        public string Proxy { get; private set; }
    }
}
