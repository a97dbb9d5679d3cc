/*
 * Turns a book's pages into a lazily produced sequence of image streams. GetElements picks a
 * strategy from MissingPageExportForm. One strategy returns only pages that have a downloaded
 * image. The other keeps every page in order and replaces each missing page with a white image
 * sized like a nearby downloaded page, which can carry a centred notice. Because the streams are
 * produced only as the caller enumerates, pages are opened at that point and not up front.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Draridex.AlsaliaDownloader.Business.Configurations;
using Graphics = System.Drawing.Graphics;
using Image = System.Drawing.Image;

namespace Draridex.AlsaliaDownloader.Business.Targets.Export
{
    public class BookImageTargets : IExportable
    {
        private MissingPageExportForm missingPageExportForm;
        private Book book;
        /// <summary>
        /// The order of this sequence sets the order of the output. It is enumerated anew on every
        /// GetElements call.
        /// </summary>
        private IEnumerable<IPage> pages;

        public BookImageTargets(MissingPageExportForm missingPageExportForm, Book book, IEnumerable<IPage> pages)
        {
            this.missingPageExportForm = missingPageExportForm;
            this.book = book;
            this.pages = pages;
        }

        public ExportFormat SupportedFormats
        {
            get
            {
                return ExportFormat.Image;
            }
        }

        /// <summary>
        /// Any MissingPageExportForm value other than the three handled here throws
        /// NotSupportedException.
        /// </summary>
        public IEnumerable<Stream> GetElements(ExportFormat format)
        {
            switch (this.missingPageExportForm)
            {
                case MissingPageExportForm.DontInclude:
                    return this.GetOnlyDownloadedElements(format);

                case MissingPageExportForm.IncludeBlank:
                    // A no-op drawer, so blank pages stay plain white.
                    return this.GetDownloadedWithBlanksElements(format, (g, i) => { });

                case MissingPageExportForm.IncludeMessage:
                    return this.GetDownloadedWithBlanksElements(format, this.AddBlankDescriptor);

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Keeps pages that are in the Downloaded state and have at least one loaded width. Each
        /// one is opened at its widest loaded size; for example, widths {800, 1200} open at 1200.
        /// </summary>
        private IEnumerable<Stream> GetOnlyDownloadedElements(ExportFormat format)
        {
            var streams = this.pages.Where(page => page.State == PageState.Downloaded)
                .Select(page => new { page, sizes = page.GetLoadedImagesWidths() })
                .Where(d => d.sizes.Length > 0)
                .Select(d => new { d.page, size = d.sizes.Max() })
                .Select(d => new { d.page, image = d.page.OpenImageStream(d.size) });
            return streams.Select(x => x.image);
        }

        private IEnumerable<Stream> GetDownloadedWithBlanksElements(ExportFormat format, Action<Graphics, Image> onProcessBlankImage)
        {
            // Appending a single 0 lets Max work on pages with no loaded widths, and size 0 then
            // marks a page as missing. Page state is not checked here, only whether widths exist.
            var pagesSizes = this.pages.Select(page => new { page, size = page.GetLoadedImagesWidths().Concat(new int[1]).Max() }).Select(d => new { Size = d.size, Page = d.page }).ToArray();
            // The template for blanks: the nearest earlier page that has an image. Before the
            // first such page, it is the first such page found further ahead.
            int lastSize = 0;
            IPage lastImage = null;
            for (int i = 0; i < pagesSizes.Length; i++)
            {
                if (pagesSizes[i].Size > 0)
                {
                    lastSize = pagesSizes[i].Size;
                    lastImage = pagesSizes[i].Page;
                    yield return pagesSizes[i].Page.OpenImageStream(pagesSizes[i].Size);
                    continue;
                }
                // A missing page after any downloaded page copies that earlier page's dimensions
                // and format.
                if (lastSize > 0)
                {
                    yield return this.CloneImageSize(lastImage, lastSize, onProcessBlankImage);
                    continue;
                }
                // Leading missing pages look ahead for the first page with an image. With sizes
                // [0, 0, 900], both blanks take page 3's size: the first is found by this scan,
                // and the second reuses it through the branch above.
                for (int x = i + 1; x < pagesSizes.Length; x++)
                {
                    if (pagesSizes[x].Size > 0)
                    {
                        lastSize = pagesSizes[x].Size;
                        lastImage = pagesSizes[x].Page;
                        break;
                    }
                }
                // If no page has an image, missing pages are skipped and nothing is yielded for
                // them.
                if (lastSize <= 0)
                {
                    continue;
                }
                yield return this.CloneImageSize(lastImage, lastSize, onProcessBlankImage);
            }
        }

        /// <summary>
        /// Draws a fixed 16-point monospace notice centred on the blank image, measuring the text
        /// first.
        /// </summary>
        private void AddBlankDescriptor(Graphics graphics, Image image)
        {
            using (var font = new Font(FontFamily.GenericMonospace, 16))
            {
                string text = "This page wasn't downloaded by GBD";
                var textSize = graphics.MeasureString(text, font);
                var labelPos = new PointF((image.Width - textSize.Width) / 2, (image.Height - textSize.Height) / 2);
                graphics.DrawString(text, font, Brushes.Black, labelPos);
            }
        }

        /// <summary>
        /// Reads the template image only for its width, height and encoding. It then paints a
        /// same-sized white bitmap, lets the callback draw on it, and saves it in the source's raw
        /// format. The returned MemoryStream outlives the using blocks, so the caller owns it.
        /// </summary>
        private Stream CloneImageSize(IPage page, int size, Action<Graphics, Image> onProcessBlankImage)
        {
            using (var inputStream = page.OpenImageStream(size))
            using (var inputImage = Image.FromStream(inputStream))
            using (var clonedImage = new Bitmap(inputImage.Width, inputImage.Height))
            using (var graphics = Graphics.FromImage(clonedImage))
            {
                MemoryStream outputStream = new MemoryStream();
                graphics.Clear(Color.White);
                onProcessBlankImage(graphics, clonedImage);
                clonedImage.Save(outputStream, inputImage.RawFormat);
                // Rewinds the stream so that readers start at the first byte of the saved image.
                outputStream.Seek(0, SeekOrigin.Begin);
                return outputStream;
            }
        }
    }
}
