/*
 * Event data carrying the address string of a proxy being probed; it is set once in the
 * constructor and is read-only outside the class.
 */
using System;

namespace Draridex.AlsaliaDownloader.Services
{
    public class ProxyProbingEventArgs : EventArgs
    {
        public ProxyProbingEventArgs(string proxyAddress)
        {
            this.ProxyAddress = proxyAddress;
        }

        public string ProxyAddress { get; private set; }
    }
}
