// Stand-in for the Android platform (Mono.Android), not the real one: printing with no dialog and no
// printer. The print manager runs the adapter's OnLayout, OnWrite and OnFinish, writing a PDF file under
// <Personal>/print, and PdfRenderer only counts the pages of a PDF file.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Android.OS;

namespace Android.Print {
    public enum PrintContentType { Document = 0 }

    public class PrintAttributes : Java.Lang.Object {
        public class Builder : Java.Lang.Object {
            public PrintAttributes Build() => new PrintAttributes();
        }
    }

    public class PageRange : Java.Lang.Object {
        public static readonly PageRange AllPages = new PageRange();
    }

    public class PrintDocumentInfo : Java.Lang.Object {
        public class Builder : Java.Lang.Object {
            public Builder(string name) { }
            public Builder SetContentType(PrintContentType type) => this;
            /// <summary>
            /// The page count is dropped, and so is the content type set above, so the built info
            /// carries neither.
            /// </summary>
            public Builder SetPageCount(int pageCount) => this;
            public PrintDocumentInfo Build() => new PrintDocumentInfo();
        }
    }

    public abstract class PrintDocumentAdapter : Java.Lang.Object {
        public abstract void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras);
        public abstract void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback);
        public virtual void OnFinish() { }

        public class LayoutResultCallback : Java.Lang.Object {
            readonly PrintJob job;
            internal LayoutResultCallback(PrintJob job) { this.job = job; }
            public void OnLayoutFinished(PrintDocumentInfo info, bool changed) { job.State = "laid out"; }
            public void OnLayoutCancelled() { job.State = "cancelled"; }
        }

        public class WriteResultCallback : Java.Lang.Object {
            readonly PrintJob job;
            internal WriteResultCallback(PrintJob job) { this.job = job; }
            public void OnWriteFinished(PageRange[] pages) { job.State = "completed"; }
            public void OnWriteFailed(string error) { job.State = "failed"; }
        }
    }

    public class PrintJob : Java.Lang.Object {
        internal string State = "created";
        public bool IsCancelled => State == "cancelled";
        public bool IsCompleted => State == "completed";
        public bool IsFailed => State == "failed";
        public bool IsQueued => State == "queued";
    }

    public class PrintManager : Java.Lang.Object {
        static int count;

        /// <summary>
        /// Layout and write run on the calling thread before this returns, where Android queues the
        /// job and calls the adapter later from its print dialog; the page ranges are always
        /// AllPages.
        /// </summary>
        public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes attributes) {
            var job = new PrintJob();
            var signal = new CancellationSignal();
            documentAdapter.OnLayout(null, attributes, signal, new PrintDocumentAdapter.LayoutResultCallback(job), new Bundle());
            if (job.IsCancelled) {
                documentAdapter.OnFinish();
                return job;
            }
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "print");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, printJobName + "-" + ++count + ".pdf");
            using (var destination = new ParcelFileDescriptor(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))) {
                documentAdapter.OnWrite(new[] { PageRange.AllPages }, destination, signal, new PrintDocumentAdapter.WriteResultCallback(job));
            }
            documentAdapter.OnFinish();
            if (!job.IsCompleted) job.State = "failed";
            Console.WriteLine("Print job " + printJobName + " " + job.State + ": " + file);
            return job;
        }
    }
}

namespace Android.Graphics.Pdf {
    public class PdfRenderer : Java.Lang.Object {
        readonly ParcelFileDescriptor input;

        public PdfRenderer(ParcelFileDescriptor input) {
            this.input = input;
            var text = new StreamReader(input.FileDescriptor.Stream, Encoding.GetEncoding("ISO-8859-1")).ReadToEnd();
            if (!text.StartsWith("%PDF-")) throw new IOException("not a PDF file");
            // Pages are counted by matching /Type /Page in the raw text, where Android parses the
            // document; pages stored in compressed object streams are not counted here.
            PageCount = Regex.Matches(text, @"/Type\s*/Page(?!s)").Count;
        }

        public int PageCount { get; }

        /// <summary>Closes the renderer and the file descriptor it was given.</summary>
        public void Close() => input.Dispose();
    }
}
