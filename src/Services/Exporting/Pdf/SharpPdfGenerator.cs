/*
 * Builds a PDF with sharpPDF from a target's exported images, one page per image. Pages are
 * assembled in memory in a pdfDocument, and the whole file is written to destination only after
 * every image has been added. Create merely wraps this in a FunctionProcess that does nothing
 * until it is invoked or started.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Infrastructure;
using sharpPDF;

namespace Draridex.AlsaliaDownloader.Services.Exporting.Pdf
{
    [Service(typeof(IPdfGenerator), "sharpPDF")]
    public class SharpPdfGenerator
        : IPdfGenerator
    {
        #region IPdfGenerator Members
        public IProcess<IPdfDocument> Create(String title, String author, IExportable target, Stream destination)
        {
            return new FunctionProcess<IPdfDocument>(
                x => this.OnCreate(x, title, author, target, destination));
        }
        #endregion

        #region Methods
        private IPdfDocument OnCreate(ITaskListener listener, String title, String author, IExportable target, Stream destination)
        {
            pdfDocument document = new pdfDocument(title, author);
            Int32 progressCounter = 0;

            foreach (Stream imageStream in target.GetElements(ExportFormat.Image))
            {
                try
                {
                    Bitmap image = new Bitmap(imageStream);
                    // The page size comes from the bitmap's pixel dimensions, and the image is
                    // drawn at 0,0 using the page's own height and width.
                    pdfPage page = document.addPage(image.Height, image.Width);
                    page.addImage(image, 0, 0, page.height, page.width);

                    listener.SetProgress(++progressCounter);
                }
                finally
                {
                    // The stream is disposed even when the bitmap cannot be decoded. The exception
                    // still escapes, FunctionProcess reports the failure, and nothing is written
                    // to destination.
                    imageStream.Dispose();
                    GC.Collect();
                }
            }

            ResultDocument result = new ResultDocument(document);
            result.WriteTo(destination);
            return result;
        }
        #endregion

        #region ResultDocument type
        private class ResultDocument
            : IPdfDocument
        {
            public ResultDocument(pdfDocument document)
            {
                this.document = document;
            }

            #region IPdfDocument Members
            public void WriteTo(Stream destination)
            {
                this.document.createPDF(destination);
            }
            #endregion

            #region Fields
            private pdfDocument document;
            #endregion
        }
        #endregion
    }
}
