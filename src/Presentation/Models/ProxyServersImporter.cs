/*
 * Pulls IPv4 "address:port" proxy entries out of free text and adds them to a list that grows
 * across calls. GetImportedServers returns that list with exact duplicates removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Draridex.AlsaliaDownloader.Presentation.Models
{
    internal class ProxyServersImporter : IModel
    {
        private Dispatcher dispatcher;
        private IExceptionManager exceptionManager;
        private IList<string> importedList = new List<string>();

        public void Initialize(Dispatcher dispatcher, IExceptionManager exceptionManager)
        {
            this.dispatcher = dispatcher;
            this.exceptionManager = exceptionManager;
        }

        public void ImportProxyServersList(string data, ushort? defaultPortNumber)
        {
            char[] charData = data.ToCharArray().Select(x => char.IsDigit(x) || x == ':' || x == '.' || char.IsWhiteSpace(x) ? x : ' ').ToArray();
            data = new string(charData);
            var servers = data.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrEmpty(x)).ToArray();
            foreach (var item in servers)
            {
                ushort portNumber = defaultPortNumber ?? 0;
                bool correct = false;
                var elements = item.Split(':');
                if (elements.Length == 2 || defaultPortNumber != null)
                {
                    var ipParts = elements.First().Split(new[] { '.' });
                    if (ipParts.Length == 4)
                    {
                        // ushort.TryParse limits an explicit port to 0–65535.
                        if (defaultPortNumber.HasValue || ushort.TryParse(elements[1], out portNumber))
                        {
                            foreach (var ipPart in ipParts)
                            {
                                correct = true;
                                byte partValue;
                                if (!byte.TryParse(ipPart, out partValue))
                                {
                                    correct = false;
                                    break;
                                }
                            }

                            if (correct)
                            {
                                this.importedList.Add(elements.ElementAt(0) + ":" + portNumber);
                            }
                        }
                    }
                }
            }
        }

        public IEnumerable<string> GetImportedServers()
        {
            return this.importedList.Distinct();
        }
    }
}
