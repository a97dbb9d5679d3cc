/*
 * Pairs downloaded data with the cookie the downloader returned; ChangeWebCookie keeps only the
 * Cookie of a GetImage result.
 */
namespace Draridex.AlsaliaDownloader.Infrastructure
{
    public sealed class DownloadResult<T>
    {
        public DownloadResult(T data, WebCookie cookie)
        {
            Data = data;
            Cookie = cookie;
        }

        public T Data { get; private set; }

        public WebCookie Cookie { get; private set; }
    }
}
