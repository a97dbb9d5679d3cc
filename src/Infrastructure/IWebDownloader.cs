using System;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Services;

namespace Draridex.AlsaliaDownloader.Infrastructure
{
    /// <summary>
    /// Provides methods for downloading web data. Timeouts are per downloader; Wrap resets them,
    /// then doubles them on DoubleTimeOut.
    /// </summary>
    public interface IWebDownloader
    {
        /// <summary>
        /// Downloads the text as regular string data.
        /// </summary>
        /// <param name="specification">The specification of image to be downloaded.</param>
        /// <param name="cookie">The cookie to be sent along with the download.</param>
        /// <returns>The data contents.</returns>
        DownloadResult<string> GetText(DownloadItemSpecification specification, WebCookie cookie);

        /// <summary>
        /// Downloads the image as binary blob.
        /// </summary>
        /// <param name="specification">The specification of image to be downloaded.</param>
        /// <param name="cookie">The cookie to be sent along with the download.</param>
        /// <returns>The data contents.</returns>
        DownloadResult<byte[]> GetImage(DownloadItemSpecification specification, WebCookie cookie);

        /// <summary>
        /// Gets the timeout counter for downloads.
        /// </summary>
        /// <returns>New timeout value.</returns>
        TimeSpan GetTimeOut();

        /// <summary>
        /// Sets the timeout counter value for downloads.
        /// </summary>
        /// <param name="timeout">New timeout value.</param>
        void SetTimeOut(TimeSpan timeout);

        /// <summary>
        /// Resets the timeout counter for downloads.
        /// </summary>
        void ResetTimeOut();
    }
}
