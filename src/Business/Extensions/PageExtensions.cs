/*
 * Parses an IPage's Id into its PageCategory chain; a null or empty Id gives null.
 */
using Draridex.AlsaliaDownloader.Business;

namespace Draridex.AlsaliaDownloader.Business.Extensions
{
    public static class PageExtensions
    {
        public static PageCategory GetCategory(this IPage page)
        {
            return PageCategory.Parse(page.Id);
        }
    }
}
