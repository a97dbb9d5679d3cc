using System;
using Draridex.AlsaliaDownloader.Business;

namespace Draridex.AlsaliaDownloader.Infrastructure
{
    /// <summary>
    /// Timeouts are per downloader; Wrap resets them, then doubles them on DoubleTimeOut.
    /// </summary>
    public interface IWebDownloader
    {
        DownloadResult<string> GetText(DownloadItemSpecification specification, WebCookie cookie);
        DownloadResult<byte[]> GetImage(DownloadItemSpecification specification, WebCookie cookie);

        TimeSpan GetTimeOut();
        void SetTimeOut(TimeSpan timeOut);
        void ResetTimeOut();
    }
}
