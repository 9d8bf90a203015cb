using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

namespace DoppelHunter.Tests
{
    /// <summary>
    /// A new folder under the temp folder, deleted with everything in it at the end of a test.
    /// </summary>
    internal sealed class TempFolder : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "doppelhunter-" + Guid.NewGuid().ToString("N"));

        public TempFolder() => Directory.CreateDirectory(Root);

        public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

        public void Dispose() => Directory.Delete(Root, true);
    }

    internal static class TestFiles
    {
        /// <summary>
        /// A 400×300 white picture with a red square and a black circle, and with a blue block too
        /// when edited.
        /// </summary>
        public static Bitmap Shapes(bool edited = false) => Draw(g =>
        {
            g.FillRectangle(Brushes.Red, 20, 20, 100, 100);
            g.FillEllipse(Brushes.Black, 150, 50, 200, 200);
            if (edited) g.FillRectangle(Brushes.Blue, 300, 170, 90, 120);
        });

        public static Bitmap Unrelated() => Draw(g =>
        {
            g.FillRectangle(Brushes.Blue, 250, 20, 140, 260);
            g.FillEllipse(Brushes.Green, 20, 120, 160, 160);
        });

        private static Bitmap Draw(Action<Graphics> draw)
        {
            var bmp = new Bitmap(400, 300);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            draw(g);
            return bmp;
        }

        /// <summary>
        /// Writes a PDF of 200×150 pt pages, one content stream of drawing operators a page.
        /// </summary>
        public static void WritePdf(string path, params string[] pages)
        {
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                $"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {pages.Length} >>"
            }.Concat(pages.SelectMany((content, i) => new[]
            {
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 150] /Contents {4 + 2 * i} 0 R >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream"
            })).ToList();

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = objects.Select((obj, i) =>
            {
                int offset = pdf.Length;
                pdf.Append($"{i + 1} 0 obj\n{obj}\nendobj\n");
                return offset;
            }).ToList();
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }
    }
}
