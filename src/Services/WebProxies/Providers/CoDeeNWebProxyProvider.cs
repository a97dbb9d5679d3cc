/*
 * Supplies web proxies by downloading a text table from a fixed URL and extracting server entries
 * from it with ProxyServersImporter, passing 3128 as the default port number. Any failure along
 * the way yields an empty array rather than an exception. The returned proxies are reported as the
 * Binary type.
 */
using System;
using System.Linq;
using Draridex.AlsaliaDownloader.Infrastructure;

namespace Draridex.AlsaliaDownloader.Services.WebProxies.Providers
{
    /// <summary>
    /// CoDeeN Content Distribution Network
    /// </summary>
    [Service(typeof(IWebProxyProvider), "CoDeeN Content Distribution Network")]
    public class CoDeeNWebProxyProvider : IWebProxyProvider
    {
        private const string Url = "http://fall.cs.princeton.edu/codeen/tabulator.cgi?table=table_all";
        private const ushort DefaultPortNumber = 3128;

        #region IWebProxyProvider Members

        public string[] GetWebProxies()
        {
            try
            {
                var downloader = new DefaultWebDownloader();
                var importer = new Presentation.Models.ProxyServersImporter();

                var downloadItem = new DownloadItemSpecification(
                     new Uri(Url),
                     Business.DownloadMode.Text);

                // The page is fetched as text with no cookie; Data is the downloaded text.
                var contents = downloader.GetText(
                    downloadItem,
                    WebCookie.None).Data;

                importer.ImportProxyServersList(
                    contents,
                    DefaultPortNumber);

                // Returns whatever server strings the importer collected from the table.
                return importer.GetImportedServers().ToArray();
            }
            catch
            {
                // Every exception is swallowed, so to callers a network or parse error looks the
                // same as an empty list.
                return new string[0];
            }
        }

        public WebProxyType GetSupportedProxyType()
        {
            return WebProxyType.Binary;
        }
        #endregion
    }
}
