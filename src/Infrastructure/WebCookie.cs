/*
 * Wraps a raw cookie string; the shared None instance marks a downloader whose cookie must be
 * fetched first.
 */
using System;

namespace Draridex.AlsaliaDownloader.Infrastructure
{
    [Serializable]
    public sealed class WebCookie
    {
        public WebCookie(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }

        public static readonly WebCookie None = new WebCookie(String.Empty);
    }
}
