/*
 * Supplies what is needed to drive a book's targets by hand, without the network.
 * TestConfiguration answers the check, download and export settings from plain properties.
 * TestData builds info replies, blank PNG images and the checked book B1. CheckedBook completes
 * the single metadata element with FrontPage, and Reply then finds one page's info request by its
 * link and completes it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Business.Targets.Download;

namespace Draridex.AlsaliaDownloader.Tests
{
    /// <summary>
    /// Settings for the targets, and the replies the book's elements are completed with.
    /// </summary>
    internal class TestConfiguration : IBookCheckConfiguration, IBookDownloadConfiguration, IBookExportConfiguration
    {
        public CheckDiscoveredAlgorithm Check { get; set; }

        public DownloadDiscoveredAlgorithm Download { get; set; }

        public MissingPageExportForm MissingPages { get; set; }

        /// <summary>
        /// Starts at 40 pixels, which GetDownloadResolution returns until a test sets another
        /// value.
        /// </summary>
        public int Resolution { get; set; } = 40;

        public CheckDiscoveredAlgorithm GetCheckDiscoveredAlgorithm() => this.Check;

        public string[] GetPageCategoriesToAutoDiscover() => new string[0];

        public int GetDownloadResolution() => this.Resolution;

        public DownloadDiscoveredAlgorithm GetDownloadDiscoveredAlgorithm() => this.Download;

        public MissingPageExportForm GetMissingPageExportImageAlgorithm() => this.MissingPages;

        public MissingPageExportForm GetMissingPageExportPdfAlgorithm() => this.MissingPages;

        public MissingPageExportForm[] GetAvailableMissingPageExportAlgorithms() => new MissingPageExportForm[0];
    }

    internal static class TestData
    {
        /// <summary>
        /// A front page listing PP1 (signed), PR1 (the table of contents), PA1 and PA3.
        /// </summary>
        public const string FrontPage = "<html><script>window._OC_Run({\"page\":["
            + "{\"pid\":\"PP1\",\"order\":0,\"title\":\"Cover\",\"src\":\"http://books.google.com/books?id=B1&pg=PP1&img=1&zoom=3&sig=S-PP1\"},"
            + "{\"pid\":\"PR1\",\"order\":1,\"title\":\"Contents\"},"
            + "{\"pid\":\"PA1\",\"order\":2,\"title\":\"1\"},"
            + "{\"pid\":\"PA3\",\"order\":3,\"title\":\"3\"}],\"prefix\":\"x\"}, "
            + "{\"title\":\"A Title\",\"attribution\":\"An Author\",\"fullview\":true,\"table_of_contents_page_id\":\"PR1\"}, {});</script></html>";

        public static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// Wraps page objects in the page list of an info reply. For example, Info(Unsigned("PA1"))
        /// gives {"page":[{"pid":"PA1","title":"PA1"}]}.
        /// </summary>
        public static string Info(params string[] pages) => "{\"page\":[" + string.Join(",", pages) + "]}";

        /// <summary>
        /// A signed entry carries an image link with a sig parameter. Unsigned gives only an id and
        /// a title.
        /// </summary>
        public static string Signed(string id) => "{\"pid\":\"" + id + "\",\"src\":\"http://books.google.com/books?id=B1&pg=" + id + "&img=1&zoom=3&sig=S-" + id + "\"}";

        public static string Unsigned(string id) => "{\"pid\":\"" + id + "\",\"title\":\"" + id + "\"}";

        /// <summary>
        /// Returns a blank image of the given size encoded as PNG. Both sizes must be positive, or
        /// Bitmap throws.
        /// </summary>
        public static byte[] Png(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public static Book CheckedBook(TestConfiguration configuration)
        {
            // A fresh book's metadata targets must hold exactly one element, the front page
            // request; otherwise Single throws.
            var book = Book.FromCode(new Services.MemoryTransientStorage(), "B1");
            book.Targets.GetMetadataDownloadTargets(configuration).GetElements().Single().Complete(Utf8(FrontPage));
            return book;
        }

        /// <summary>
        /// Completes the info request of the page with the given reply.
        /// </summary>
        public static bool Reply(Book book, TestConfiguration configuration, string pageId, string reply)
        {
            // Check is set before the targets are read, since they are built from this
            // configuration at that call.
            configuration.Check = CheckDiscoveredAlgorithm.Enabled;
            // The trailing & stops PA1 from matching the link of PA10. No match or several matches
            // make Single throw, and the result is whatever Complete returns for the reply.
            return book.Targets.GetMetadataDownloadTargets(configuration).GetElements()
                .OfType<PageSignature>()
                .Single(x => x.Link.Query.Contains("pg=" + pageId + "&"))
                .Complete(Utf8(reply));
        }
    }
}
