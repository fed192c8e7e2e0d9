// Stand-in for the commercial PDF printing library that KezaWrapperView.PrintPdf calls
// (Patagames.Pdf.Net: PdfCommon, PdfDocument, Controls.Wpf.PdfPrintDocument), which can't be had.
// Each page is rendered by the served Docnet.Core package and drawn onto the printed page.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace Patagames.Pdf.Net
{
    public static class PdfCommon
    {
        /// <summary>
        /// Docnet loads pdfium on first use, so there is nothing to set up.
        /// </summary>
        public static void Initialize()
        {
        }
    }

    public class PdfDocument : IDisposable
    {
        // Pages are rendered at 300 dpi; PDF sizes are in points (1/72 inch).
        internal const double Dpi = 300;

        internal IDocReader Reader { get; private set; }

        public static PdfDocument Load(string path)
        {
            return new PdfDocument { Reader = DocLib.Instance.GetDocReader(path, new PageDimensions(Dpi / 72)) };
        }

        public void Dispose()
        {
            Reader.Dispose();
        }
    }
}

namespace Patagames.Pdf.Net.Controls.Wpf
{
    public class PdfPrintDocument : PrintDocument
    {
        private readonly PdfDocument document;
        private int page;
        private int lastPage;

        public PdfPrintDocument(PdfDocument document)
        {
            this.document = document;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            // Page numbers in the printer settings start at 1.
            int count = document.Reader.GetPageCount();
            bool somePages = PrinterSettings.PrintRange == PrintRange.SomePages;
            page = somePages ? Math.Max(PrinterSettings.FromPage - 1, 0) : 0;
            lastPage = somePages ? Math.Min(PrinterSettings.ToPage, count) - 1 : count - 1;
            e.Cancel = page > lastPage;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            using (IPageReader pageReader = document.Reader.GetPageReader(page))
            {
                int width = pageReader.GetPageWidth();
                int height = pageReader.GetPageHeight();
                using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    Marshal.Copy(pageReader.GetImage(), 0, data.Scan0, data.Stride * height);
                    bitmap.UnlockBits(data);

                    // Graphics units are 1/100 inch from the printable area's corner: the page is drawn
                    // at its own size from the paper's corner, shrunk to fit the paper if larger.
                    float scale = Math.Min(1, Math.Min(e.PageBounds.Width / (width * 100 / (float)PdfDocument.Dpi), e.PageBounds.Height / (height * 100 / (float)PdfDocument.Dpi)));
                    e.Graphics.DrawImage(bitmap, -e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY,
                        width * 100 / (float)PdfDocument.Dpi * scale, height * 100 / (float)PdfDocument.Dpi * scale);
                }
            }
            e.HasMorePages = ++page <= lastPage;
        }
    }
}
