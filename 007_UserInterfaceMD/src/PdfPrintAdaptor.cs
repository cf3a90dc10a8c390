/*
 * Feeds an existing PDF file to the Android print framework. The constructor opens the file
 * read-only through a PdfRenderer, which layout uses only to report the page count, while writing
 * copies the file's raw bytes straight into the destination descriptor. The renderer stays open
 * across layout and write calls and is closed when the print job finishes.
 */
using System;
using System.IO;
using Android.Content;
using Android.Graphics.Pdf;
using Android.OS;
using Android.Print;
using Android.Runtime;

namespace UserInterface.MD
{
    public class PdfPrintAdaptor : PrintDocumentAdapter
    {
        private string pdfFilePath;
        private PdfRenderer pdfRenderer;
        private Context context;

        public PdfPrintAdaptor(string pdfFilePath, Context context)
        {
            this.pdfFilePath = pdfFilePath;
            this.context = context;
            var parcelFileDescriptor = ParcelFileDescriptor.Open(new Java.IO.File(pdfFilePath), ParcelFileMode.ReadOnly);
            pdfRenderer = new PdfRenderer(parcelFileDescriptor);
        }

        public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras)
        {
            if (cancellationSignal.IsCanceled)
            {
                callback.OnLayoutCancelled();
                return;
            }

            // Build the PrintDocumentInfo object
            var info = new PrintDocumentInfo.Builder("BravoTro Mobile")
                .SetContentType(PrintContentType.Document)
                .SetPageCount(pdfRenderer.PageCount)
                .Build();

            // Passing true marks the content as changed, so the framework follows with a write.
            callback.OnLayoutFinished(info, true);
        }

        public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback)
        {
            // The whole file is copied unchanged, whatever ranges are requested, and those ranges
            // are then reported back as written.
            var inputStream = new FileStream(pdfFilePath, FileMode.Open);
            var outputStream = new OutputStreamInvoker(new Java.IO.FileOutputStream(destination.FileDescriptor));
            try
            {
                inputStream.CopyTo(outputStream);
            }
            catch (Exception e)
            {
                // The finally block still disposes both streams before this early return, and the
                // success callback is skipped.
                callback.OnWriteFailed(e.Message);
                return;
            }
            finally
            {
                inputStream.Dispose();
                outputStream.Dispose();
            }
            callback.OnWriteFinished(pages);
        }

        // the print job is over: the renderer closes its file descriptor
        public override void OnFinish()
        {
            pdfRenderer.Close();
            base.OnFinish();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
