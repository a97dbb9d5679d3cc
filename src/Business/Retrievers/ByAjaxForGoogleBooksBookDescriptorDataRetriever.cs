/*
 * Fetches the text that describes one page of a book by requesting the info link built from the
 * book and page codes. It carries a web cookie from one call to the next.
 */
using System;
using Draridex.AlsaliaDownloader.Infrastructure;

namespace Draridex.AlsaliaDownloader.Business.Retrievers
{
    internal class ByAjaxForGoogleBooksBookDescriptorDataRetriever
        : IBookDescriptorDataRetriever
    {
        public ByAjaxForGoogleBooksBookDescriptorDataRetriever(IWebDownloader webDownloader, WebCookie cookie)
        {
            this.webDownloader = webDownloader;
            this.cookie = cookie;
        }

        #region IBookDescriptorDataRetriever Members
        public String GetData(String bookCode, String pageCode)
        {
            DownloadItemSpecification specification = new DownloadItemSpecification(GetInfoLink(bookCode, pageCode), DownloadMode.Text);
            DownloadResult<String> result = this.webDownloader.GetText(specification, this.cookie);

            // The cookie is replaced only when the response returns an instance other than
            // WebCookie.None, so a response without a cookie keeps the current one for later calls
            // and for the Cookie property.
            if (!object.ReferenceEquals(result.Cookie, WebCookie.None))
                this.cookie = result.Cookie;

            return result.Data;
        }
        public WebCookie Cookie
        {
            get
            {
                return this.cookie;
            }
        }
        private static Uri GetInfoLink(String bookCode, String pageCode)
        {
            return new Uri(String.Format(Constants.InfoLink, Constants.GetRandomCountry(), bookCode, pageCode));
        }
        #endregion

        #region Fields
        private IWebDownloader webDownloader;
        private WebCookie cookie;
        #endregion
    }
}
