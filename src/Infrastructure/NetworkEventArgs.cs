/*
 * Event payloads for network probing: a proxy about to be tested and one that has been tested, and
 * a host whose location is about to be looked up, or has been looked up, through a WHOIS server.
 * Each class only copies its constructor arguments into properties with private setters, which
 * nothing changes after construction.
 */
using System;
using System.Net;

namespace Draridex.AlsaliaDownloader.Infrastructure
{
    public sealed class WebProxyProbingEventArgs : EventArgs
    {
        public WebProxyProbingEventArgs(IWebProxy webProxy)
        {
            this.WebProxy = webProxy;
        }

        public IWebProxy WebProxy { get; private set; }
    }

    public sealed class WebProxyProbedEventArgs : EventArgs
    {
        public WebProxyProbedEventArgs(IWebProxy webProxy)
        {
            this.WebProxy = webProxy;
        }

        public IWebProxy WebProxy { get; private set; }
    }

    public sealed class HostLocationProbingEventArgs : EventArgs
    {
        public HostLocationProbingEventArgs(string host, string whoIsServer)
        {
            this.Host = host;
            this.WhoIsServer = whoIsServer;
        }

        public string Host { get; private set; }

        public string WhoIsServer { get; private set; }
    }

    public sealed class HostLocationProbedEventArgs : EventArgs
    {
        public HostLocationProbedEventArgs(string host, string whoIsServer, string location)
        {
            this.Host = host;
            this.WhoIsServer = whoIsServer;
            this.Location = location;
        }

        public string Host { get; private set; }

        public string WhoIsServer { get; private set; }

        /// <summary>
        /// The location text as the raiser supplied it; this class neither checks nor parses it.
        /// </summary>
        public string Location { get; private set; }
    }
}
