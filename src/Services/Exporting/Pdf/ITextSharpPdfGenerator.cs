/*
 * Builds a PDF with iTextSharp from a target's exported images, one page per image, each sized to
 * its image with no margins. Create only packages the work as a FunctionProcess, so nothing is
 * written until that process is invoked or started. Progress reports how many images have been
 * placed so far.
 */
using System;
using System.IO;
using Draridex.AlsaliaDownloader.Business;
using Draridex.AlsaliaDownloader.Infrastructure;

using iText = iTextSharp.text;
using iTextPdf = iTextSharp.text.pdf;

namespace Draridex.AlsaliaDownloader.Services.Exporting.Pdf
{
    [Service(typeof(IPdfGenerator), "iTextSharp")]
    public class ITextSharpPdfGenerator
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
            Int32 progressCounter = 0;

            iText.Document document = new iText.Document();
            iTextPdf.PdfWriter writer = iTextPdf.PdfWriter.GetInstance(document, destination);
            writer.StrictImageSequence = true;
            // With CloseStream set, closing the writer also closes destination, so the caller
            // cannot use that stream afterwards.
            writer.CloseStream = true;

            document.Open();
            document.AddAuthor(author);
            document.AddTitle(title);
            document.AddCreationDate();

            foreach (Stream imageStream in target.GetElements(ExportFormat.Image))
            {
                try
                {
                    iText.Image image = iText.Image.GetInstance(imageStream);

                    document.SetMargins(0.0f, 0.0f, 0.0f, 0.0f);
                    // The new size and margins take effect from the next page, so they must be set
                    // before NewPage for this image's page to match it. For example, an image 600
                    // by 800 gives a page 600 by 800 points.
                    document.SetPageSize(new iText.Rectangle(image.Width, image.Height));
                    document.NewPage();
                    document.Add(image);
                    writer.Flush();

                    listener.SetProgress(++progressCounter);
                }
                finally
                {
                    imageStream.Dispose();
                    GC.Collect();
                }
            }
            document.Close();
            writer.Close();

            return new ResultDocument();
        }
        #endregion

        #region ResultDocument type
        private class ResultDocument
            : IPdfDocument
        {
        }
        #endregion
    }
}
