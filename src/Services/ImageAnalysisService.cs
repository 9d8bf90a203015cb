using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace DoppelHunter.Services
{
    public static class ImageAnalysisService
    {
        /// <summary>
        /// Returns a new 32-bit Bitmap that the caller disposes. An image file is read into memory
        /// first, so the file is not held open and can still be deleted or moved; its page is
        /// ignored. For a PDF the page index counts from 0.
        /// </summary>
        public static Bitmap GetImageForProcessing(string path, int page)
        {
            if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)) return RenderPdfPage(path, page);
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }

        /// <summary>
        /// PDFium gives BGRA bytes, 4 per pixel row by row, on a transparent background, so the
        /// page is drawn on white to look like paper.
        /// </summary>
        private static Bitmap RenderPdfPage(string path, int page)
        {
            using var doc = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0));
            using var reader = doc.GetPageReader(page);
            int w = reader.GetPageWidth(), h = reader.GetPageHeight();
            using var raw = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            var data = raw.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(reader.GetImage(), 0, data.Scan0, w * h * 4);
            raw.UnlockBits(data);

            var paper = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(paper))
            {
                g.Clear(Color.White);
                g.DrawImage(raw, 0, 0, w, h);
            }
            return paper;
        }
    }
}
