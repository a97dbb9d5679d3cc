/*
 * Downloads book B1 from the local web server through the program's downloaders. The export tests
 * then turn chosen pages into a PDF in memory with Save and read it back with iTextSharp. The last
 * test instead writes the book with BinaryFormatter and reads it back. Save builds export targets
 * from the shared configuration, runs the generator's process and returns a reader over the bytes.
 * xUnit makes a new instance for each test, so each test gets its own temporary folder,
 * configuration and downloaders. The server is shared through the web collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Draridex.AlsaliaDownloader.Infrastructure;
using Draridex.AlsaliaDownloader.Presentation.Models.Structures;
using Draridex.AlsaliaDownloader.Services;
using Draridex.AlsaliaDownloader.Services.Exporting.Pdf;
using iTextSharp.text.pdf;
using Xunit;

namespace Draridex.AlsaliaDownloader.Tests
{
    /// <summary>
    /// Saving a downloaded book as a PDF and saving and reopening the work, one step after the
    /// main window's file dialogs.
    /// </summary>
    [Collection("web")]
    public class SaveJobTests
    {
        /// <summary>
        /// Save reads this for export targets and exportable page counts, so a setting changed in a
        /// test shapes the next export.
        /// </summary>
        private readonly Configuration configuration;
        private readonly IWebDownloader[] downloaders;

        public SaveJobTests()
        {
            var folder = WebFixture.NewFolder();
            this.configuration = WebFixture.NewConfiguration(folder);
            this.downloaders = WebFixture.NewDownloaders(WebFixture.NewManager(folder));
        }

        [Fact]
        public void SaveBookAsPdfWithEitherGenerator()
        {
            var book = this.DownloadedBook();
            // Only pages in the default page categories are exported, which leaves out the table
            // of contents, PR1.
            var pages = book.GetPages(this.configuration.Algorithms.PageCategories.Select(x => x.Code)).ToArray();
            // The first generator comes from the type name in the shipped config.xml and must be
            // the iTextSharp one. Both it and SharpPdfGenerator are then checked against the same
            // expectations.
            var generators = new[] { ShippedConfigurationTests.Create<IPdfGenerator>(ShippedConfigurationTests.Shipped().Engine.PdfGenerator), new SharpPdfGenerator() };
            Assert.IsType<ITextSharpPdfGenerator>(generators[0]);

            foreach (var generator in generators)
            {
                var reader = this.Save(generator, book, pages);

                // Six pages: the 40-wide cover, then five 60-wide pages. Each page measures as
                // many points as its image has pixels, with heights 56 and 84 in the same 1.4
                // ratio.
                Assert.Equal(6, reader.NumberOfPages);
                Assert.Equal(new[] { 40f, 60, 60, 60, 60, 60 }, Enumerable.Range(1, 6).Select(i => reader.GetPageSize(i).Width));
                Assert.Equal(new[] { 56f, 84, 84, 84, 84, 84 }, Enumerable.Range(1, 6).Select(i => reader.GetPageSize(i).Height));
                Assert.Equal("A Tale of Two Proxies", reader.Info["Title"]);
            }
        }

        [Theory]
        [InlineData(MissingPageExportForm.DontInclude, 6)]
        [InlineData(MissingPageExportForm.IncludeBlank, 7)]
        [InlineData(MissingPageExportForm.IncludeMessage, 7)]
        public void MissingPagesAreLeftOutOrFilledAtTheSizeOfTheirNeighbour(MissingPageExportForm form, int expected)
        {
            var book = this.DownloadedBook();
            var pages = book.GetPages(this.configuration.Algorithms.PageCategories.Select(x => x.Code)).ToArray();
            // This is set after the pages are chosen but before Save, which reads it when it
            // builds export targets and counts exportable pages.
            this.configuration.Algorithms.MissingPagePdfExportForm = form;

            var reader = this.Save(new ITextSharpPdfGenerator(), book, pages);

            // The missing page is dropped in the DontInclude case, giving 6 pages, or filled in,
            // giving 7. The exportable count that Save also uses as its maximum must agree.
            Assert.Equal(expected, reader.NumberOfPages);
            Assert.Equal(expected, book.Informations.GetTotalNumberOfExportablePages(this.configuration, pages));
            // Page 4 must measure 60 by 84 in every form, so no page in that place takes the
            // cover's 40 by 56 size.
            Assert.Equal(60, reader.GetPageSize(4).Width);
            Assert.Equal(84, reader.GetPageSize(4).Height);
        }

        [Fact]
        public void SaveSelectedPagesAsPdfKeepsOnlyThemInBookOrder()
        {
            var book = this.DownloadedBook();
            // Pages are given in reverse order. The widths 40 then 60 below show that the cover is
            // still written first.
            var selected = new[] { book.GetPages()[3], book.GetPages()[0] };

            var reader = this.Save(new ITextSharpPdfGenerator(), book, selected);

            Assert.Equal(2, reader.NumberOfPages);
            Assert.Equal(new[] { 40f, 60 }, new[] { reader.GetPageSize(1).Width, reader.GetPageSize(2).Width });
        }

        [Fact]
        public void SavedProgressReopensAndGoesOnDownloading()
        {
            var book = WebFixture.Check(this.downloaders, this.configuration, "B1", null);
            var first = new[] { book.GetPages()[0] };
            // Only the cover is downloaded, at 40, so the book that gets saved has one finished
            // page and the rest still pending.
            var job = new JobConfiguration(this.configuration) { BookCode = "B1", UsedResolution = 40 };
            WebFixture.Download(this.downloaders, book, book.Targets.GetPageTargets(job, first), job, () => book.Informations.GetNumberOfDownloadedPages(first));

            // The same formatter and binder write the book to memory and read it back.
            var formatter = new BinaryFormatter { Binder = new BookSerializationBinder() };
            var stream = new MemoryStream();
            formatter.Serialize(stream, book);
            stream.Position = 0;
            var reopened = (Book)formatter.Deserialize(stream);

            Assert.Equal(book.Code, reopened.Code);
            Assert.Equal(book.Title, reopened.Title);
            // Ids and states are compared pairwise in order, so both page order and each page's
            // state must survive the round trip.
            Assert.Equal(book.GetPages().Select(x => x.Id + x.State), reopened.GetPages().Select(x => x.Id + x.State));
            // The cover's image bytes at resolution 40 must come back unchanged, so stored images
            // travel with the book.
            Assert.Equal(ReadAll(book.GetPages()[0].OpenImageStream(40)), ReadAll(reopened.GetPages()[0].OpenImageStream(40)));
            Assert.Equal(1, reopened.Informations.GetNumberOfDownloadedPages());

            var changes = 0;
            // The handler is subscribed on the reopened book, so the count shows that its events
            // still fire after deserialization.
            reopened.NumberOfPagesChanged += (s, e) => changes++;
            // The job still asks for resolution 40. Every page is targeted, and the run finishes
            // the book from where the saved one stopped.
            WebFixture.Download(this.downloaders, reopened, reopened.Targets.GetPageTargets(job), job, () => reopened.Informations.GetNumberOfDownloadedPages());

            Assert.True(changes > 0);
            Assert.True(reopened.Informations.IsCompleted());
            // The page at index 4 ends Missing while IsCompleted is true, so a missing page counts
            // as finished.
            Assert.Equal(PageState.Missing, reopened.GetPages()[4].State);

            stream = new MemoryStream();
            // A stream whose root is a Hashtable rather than a Book must make this formatter throw
            // SerializationException when it is read.
            formatter.Serialize(stream, new System.Collections.Hashtable { { "B1", book.Title } });
            stream.Position = 0;
            Assert.Throws<SerializationException>(() => formatter.Deserialize(stream));
        }

        /// <summary>
        /// B1 with the cover downloaded 40 pixels wide and every other page 60 wide; PA3 is
        /// missing and PR1, the table of contents, is in no default category.
        /// </summary>
        private Book DownloadedBook()
        {
            var book = WebFixture.Check(this.downloaders, this.configuration, "B1", null);
            var cover = new[] { book.GetPages()[0] };
            var job = new JobConfiguration(this.configuration) { BookCode = "B1", UsedResolution = 40 };
            // The cover is fetched first at 40. The second pass at 60 must leave it alone, because
            // the export tests expect a 40-wide first page.
            WebFixture.Download(this.downloaders, book, book.Targets.GetPageTargets(job, cover), job, () => book.Informations.GetNumberOfDownloadedPages(cover));
            job.UsedResolution = 60;
            WebFixture.Download(this.downloaders, book, book.Targets.GetPageTargets(job), job, () => book.Informations.GetNumberOfDownloadedPages());
            Assert.True(book.Informations.IsCompleted());
            return book;
        }

        private PdfReader Save(IPdfGenerator generator, Book book, IPage[] pages)
        {
            var destination = new MemoryStream();
            // Targets are built from the current configuration, so the missing-page form in force
            // decides whether the missing page is given a place.
            var targets = book.Targets.GetExportTargets(this.configuration, pages);
            var process = generator.Create(book.Title, book.Attribution, targets, destination);

            // The two-argument call picks the generic Run. There the process reports its own
            // progress against the exportable page count, and null means it succeeded.
            Assert.Null(WebFixture.Run(process, () => book.Informations.GetTotalNumberOfExportablePages(this.configuration, pages)));
            return new PdfReader(destination.ToArray());
        }

        /// <summary>
        /// Copies from the stream's current position to its end. The source stream is left open.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
