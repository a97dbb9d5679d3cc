/*
 * Holds the URL templates for book, page-info and page-image requests, and picks the domain suffix
 * that fills their first placeholder.
 */
using System;
using System.Linq;

namespace Draridex.AlsaliaDownloader.Business.Retrievers
{
    internal static class Constants
    {
        private static readonly Random random = new Random();

        public const String CookieLink = "http://www.google.com";

        private static readonly String[] Countries = new String[]
        {
            "com",
        };

        /// <summary>
        /// With the single entry listed, random.Next(0) returns 0, so the result is always "com".
        /// </summary>
        public static String GetRandomCountry()
        {
            return Countries.ElementAt(random.Next(Countries.Length - 1));
        }

        public const String InfoLink = "http://books.google.{0}/books?id={1}&pg={2}&jscmd=click3";

        public const String BookLink = "http://books.google.{0}/books?id={1}&printsec=frontcover";

        /// <summary>
        /// {3} takes the page signature and {4} the requested width.
        /// </summary>
        public const String PageLink = "http://books.google.{0}/books?id={1}&pg={2}&img=1&zoom=3&sig={3}&w={4}";
    }
}
