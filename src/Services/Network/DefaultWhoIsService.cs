/*
 * Finds a host's country code by querying the registered WHOIS servers over TCP port 43, trying
 * first the servers with the most past successes. Each server has its own response reader that
 * parses the raw reply. The first reply with a non-empty country code wins: it increments that
 * server's success count and is returned. Events announce each server tried and the code found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using Draridex.AlsaliaDownloader.Infrastructure;

namespace Draridex.AlsaliaDownloader.Services.Network
{
    public class DefaultWhoIsService : IWhoIsService
    {
        /// <summary>
        /// Servers must be registered before lookups. Registering the same server twice throws from
        /// Dictionary.Add, and each new server starts at zero successes.
        /// </summary>
        internal void RegisterServer(
            string server,
            IWhoIsResponseReader responseReader)
        {
            this.serverEntries.Add(
                server,
                responseReader);
            this.serverSuccesses.Add(server, 0);
        }

        #region IWhoIsService Members

        public event EventHandler<HostLocationProbingEventArgs> HostLocationProbing;

        public event EventHandler<HostLocationProbedEventArgs> HostLocationProbed;

        protected virtual void OnHostLocationProbing(
            string host,
            string server)
        {
            if (this.HostLocationProbing != null)
                this.HostLocationProbing(
                    this,
                    new HostLocationProbingEventArgs(
                        host,
                        server));
        }

        protected virtual void OnHostLocationProbed(
            string host,
            string server,
            string location)
        {
            if (this.HostLocationProbed != null)
                this.HostLocationProbed(
                    this,
                    new HostLocationProbedEventArgs(
                        host,
                        server,
                        location));
        }

        public string GetCountryCode(string host)
        {
            // Sorts by success count, highest first, so a server that answered before is asked
            // first next time; ties keep the dictionary's enumeration order.
            foreach (var entry in
                from x in this.serverEntries
                orderby this.serverSuccesses[x.Key] descending
                select x)
            {
                this.OnHostLocationProbing(host, entry.Key);

                // Opens a new connection per server. A connect or read failure is not caught here,
                // so it ends the whole lookup with an exception instead of moving on to the next
                // server.
                using (var client = new TcpClient(entry.Key, 43))
                using (var stream = client.GetStream())
                using (var writer = new StreamWriter(stream))
                using (var reader = new StreamReader(stream))
                {
                    // The query is the host plus a line break; ReadToEnd then waits until the
                    // server closes the connection.
                    writer.WriteLine(host);
                    writer.Flush();

                    var data = reader.ReadToEnd();
                    var response = entry.Value.Parse(data);

                    // A null parse result or a missing code moves on to the next server without
                    // counting a success.
                    if ((response == null) ||
                        String.IsNullOrEmpty(response.CountryCode))
                        continue;

                    this.serverSuccesses[entry.Key]++;

                    this.OnHostLocationProbed(
                        host,
                        entry.Key,
                        response.CountryCode);

                    return response.CountryCode;
                }
            }

            // Null when no server returned a code, including when no servers are registered.
            return null;
        }

        #endregion

        private IDictionary<string, IWhoIsResponseReader> serverEntries =
            new Dictionary<string, IWhoIsResponseReader>();
        /// <summary>
        /// Per-server count of answered lookups; RegisterServer adds each entry in step with
        /// serverEntries.
        /// </summary>
        private IDictionary<string, int> serverSuccesses =
            new Dictionary<string, int>();
    }
}
