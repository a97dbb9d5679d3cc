/*
 * Tests a proxy by downloading a fixed image through it and comparing the bytes with a copy that
 * is fetched directly once and cached. The result is a flags value. Accepted means the bytes
 * matched, FastResponse means the attempt took under five seconds, NotResponding means a timeout
 * and Rejected covers other failures. Probing and probed events bracket each attempt; the probed
 * event fires only once a response body has been read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Draridex.AlsaliaDownloader.Infrastructure;

namespace Draridex.AlsaliaDownloader.Services
{
    public class DefaultWebProxyTester : IWebProxyTester
    {
        #region IWebProxyTester Members

        public event EventHandler<WebProxyProbingEventArgs> WebProxyProbing;

        public event EventHandler<WebProxyProbedEventArgs> WebProxyProbed;

        protected virtual void OnWebProxyProbing(IWebProxy webProxy)
        {
            if (WebProxyProbing != null)
                WebProxyProbing(
                    this,
                    new WebProxyProbingEventArgs(webProxy));
        }

        protected virtual void OnWebProxyProbed(IWebProxy webProxy)
        {
            if (WebProxyProbed != null)
                WebProxyProbed(
                    this,
                    new WebProxyProbedEventArgs(webProxy));
        }

        public WebProxyTestResult Test(IWebProxy webProxy)
        {
            // Runs outside the try, so a failure while fetching the reference copy propagates out
            // of Test instead of becoming a result flag.
            this.EnsureInitialized();

            // Timing starts after the reference fetch, so that download is not counted in the
            // duration.
            var startTime = DateTime.Now;

            try
            {
                this.OnWebProxyProbing(webProxy);

                var request = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(@"http://www.google.com/intl/en_com/images/logo_plain.png");
                // Starts as None, so a response whose bytes differ returns only the duration flag,
                // neither Accepted nor Rejected.
                var result = WebProxyTestResult.None;

                request.Proxy = new System.Net.WebProxy(webProxy.Address, webProxy.Port);
                // The request gets 60 seconds; each read on the body stream then gets a tenth of
                // that, 6 seconds.
                request.Timeout = 60 * 1000;

                var response = request.GetResponse();

                using (var stream = response.GetResponseStream())
                {
                    stream.ReadTimeout = request.Timeout / 10;
                    var data = ReadFromStream(stream);

                    this.OnWebProxyProbed(webProxy);

                    if (data.SequenceEqual(this.originalData))
                    {
                        result |= WebProxyTestResult.Accepted;
                    }
                }

                return result | GetDurationResult(startTime);
            }
            catch (System.Net.WebException exception)
            {
                // A timeout gives NotResponding and every other WebException status gives
                // Rejected; both still gain FastResponse when the failure came within five
                // seconds.
                switch (exception.Status)
                {
                    case System.Net.WebExceptionStatus.Timeout:
                        return WebProxyTestResult.NotResponding | GetDurationResult(startTime);
                    default:
                        return WebProxyTestResult.Rejected | GetDurationResult(startTime);
                }
            }
            catch
            {
                // Exceptions other than WebException return Rejected with no duration flag.
                return WebProxyTestResult.Rejected;
            }
        }

        private static WebProxyTestResult GetDurationResult(DateTime startTime)
        {
            // Example: an attempt that finishes after 3.2 s adds FastResponse; one taking 5 s or
            // more adds None.
            if (GetDuration(startTime).TotalSeconds < 5)
                return WebProxyTestResult.FastResponse;
            return WebProxyTestResult.None;
        }

        private static TimeSpan GetDuration(DateTime startTime)
        {
            return DateTime.Now - startTime;
        }

        #endregion

        #region Lazy initialization code

        /// <summary>
        /// Double-checked lock: the first test downloads the reference bytes without a proxy, and
        /// later calls return before taking the lock once originalData is set.
        /// </summary>
        private void EnsureInitialized()
        {
            if (this.originalData != null)
                return;

            lock (this)
            {
                if (this.originalData != null)
                    return;

                var request = (System.Net.HttpWebRequest)System.Net.HttpWebRequest.Create(@"http://www.google.com/intl/en_com/images/logo_plain.png");
                var response = request.GetResponse();

                using (var stream = response.GetResponseStream())
                {
                    // No timeout is set on this request, so the HttpWebRequest default of 100000
                    // ms applies and each read gets 10000 ms.
                    stream.ReadTimeout = request.Timeout / 10;

                    this.originalData = ReadFromStream(stream);
                }
            }
        }

        /// <summary>
        /// Reads one byte at a time until ReadByte returns -1; an empty stream yields an empty
        /// array.
        /// </summary>
        private static byte[] ReadFromStream(Stream stream)
        {
            var buffer = new List<byte>();

            int value;

            do
            {
                value = stream.ReadByte();

                if (value >= 0)
                {
                    buffer.Add(
                        (byte)value);
                }
            }
            while (value >= 0);

            return buffer.ToArray();
        }

        #endregion

        /// <summary>
        /// Null until the first successful EnsureInitialized, then shared by every later test on
        /// this instance.
        /// </summary>
        private byte[] originalData;
    }
}
