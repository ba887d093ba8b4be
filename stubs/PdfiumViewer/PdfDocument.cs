// Stand-in for PdfiumViewer, a PDF renderer, which no registry here serves. A plain stand-in: it refuses data
// that isn't a PDF and counts the pages, and its PrintDocument prints one page for each PDF page with the page
// number on it, not the page's content. Only the members that Program.DoPSFile calls. Its documents print one at a
// time: Mono's printing to CUPS keeps the job's file in a static field, so two prints at once would mix.
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PdfiumViewer
{
    public enum PdfPrintMode
    {
        AdjustDpi
    }

    public class PdfPrintMultiplePages
    {
        public PdfPrintMultiplePages(int horizontal, int vertical, Orientation orientation, float margin)
        {
        }
    }

    public class PdfPrintSettings
    {
        public PdfPrintSettings(PdfPrintMode mode, PdfPrintMultiplePages multiplePages)
        {
        }
    }

    internal class SerialPrintController : StandardPrintController
    {
        private static readonly object printing = new object();

        public override void OnStartPrint(PrintDocument document, PrintEventArgs e)
        {
            Monitor.Enter(printing);
            base.OnStartPrint(document, e);
        }

        public override void OnEndPrint(PrintDocument document, PrintEventArgs e)
        {
            try
            {
                base.OnEndPrint(document, e);
            }
            finally
            {
                Monitor.Exit(printing);
            }
        }
    }

    public class PdfDocument : IDisposable
    {
        private readonly int pageCount;

        static PdfDocument()
        {
            // Mono loads its list of printers on first use without a lock: load it once, before two prints can race
            new PrinterSettings();
        }

        private PdfDocument(int pageCount)
        {
            this.pageCount = pageCount;
        }

        public static PdfDocument Load(Stream stream)
        {
            MemoryStream bytes = new MemoryStream();
            stream.CopyTo(bytes);
            string text = Encoding.ASCII.GetString(bytes.ToArray());
            if (!text.StartsWith("%PDF-"))
                throw new InvalidDataException("not a PDF document");
            return new PdfDocument(Regex.Matches(text, @"/Type\s*/Page\b").Count);
        }

        public PrintDocument CreatePrintDocument(PdfPrintSettings settings)
        {
            PrintDocument document = new PrintDocument { PrintController = new SerialPrintController() };
            int page = 0;
            document.PrintPage += (sender, e) =>
            {
                e.Graphics.DrawString("page " + (++page) + " of " + pageCount, SystemFonts.DefaultFont, Brushes.Black, e.MarginBounds.Location);
                e.HasMorePages = page < pageCount;
            };
            return document;
        }

        public void Dispose()
        {
        }
    }
}
