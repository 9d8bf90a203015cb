using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Docnet.Core;
using Docnet.Core.Models;
using DoppelHunter.Models;

namespace DoppelHunter.Services
{
    public class ImageComparisonService
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        // Cos[u, x] of the 32-point DCT, for the 8 lowest frequencies that pHash keeps.
        private static readonly double[,] Cos = CreateCosTable();

        /// <summary>
        /// 0 to 100, raised from the worker thread only when the percentage changes.
        /// </summary>
        public event Action<int>? ProgressChanged;

        /// <summary>
        /// One picture to compare: an image file, or one page of a PDF (page index from 0).
        /// </summary>
        private class ScanItem
        {
            private Size? _resolution;
            public string Path { get; set; } = string.Empty;
            public int Page { get; set; }
            public DateTime Date { get; set; }
            public long Size { get; set; }
            public string? FileHash { get; set; }
            public string? PixelHash { get; set; }
            public ulong? PHash { get; set; }

            // Decoded on demand when no pixel method ran, so an MD5-only run decodes only the
            // files it lists. A file that cannot be decoded shows 0 × 0.
            public Size Resolution
            {
                get => _resolution ??= TryDecode(this, bmp => bmp.Size);
                set => _resolution = value;
            }
        }

        /// <summary>
        /// Each item is read once (MD5, then the decoded pixels for pixel match and pHash), then
        /// every item of A is compared with every item of B, or, in same-folder mode, each pair of
        /// A's items once. A pair is listed once, with the highest similarity a checked method
        /// gave it. When the token is cancelled the run stops and returns the pairs found so far.
        /// </summary>
        public List<ImagePair> CompareImages(string folderA, string folderB, CompareSettings settings)
        {
            var pairs = new List<ImagePair>();
            var itemsA = CollectItems(folderA, settings);
            var itemsB = settings.SameFolder ? itemsA : CollectItems(folderB, settings);
            var allItems = settings.SameFolder ? itemsA : itemsA.Concat(itemsB).ToList();
            var fileHashes = new Dictionary<string, string?>();
            int total = allItems.Count + itemsA.Count, done = 0, lastPercent = -1;
            void Report()
            {
                int percent = ++done * 100 / total;
                if (percent != lastPercent) ProgressChanged?.Invoke(lastPercent = percent);
            }

            foreach (var item in allItems)
            {
                if (settings.Token.IsCancellationRequested) return pairs;
                Analyze(item, settings, fileHashes);
                Report();
            }

            for (int i = 0; i < itemsA.Count; i++)
            {
                if (settings.Token.IsCancellationRequested) break;
                for (int j = settings.SameFolder ? i + 1 : 0; j < itemsB.Count; j++)
                {
                    double similarity = GetSimilarity(itemsA[i], itemsB[j], settings.Threshold);
                    if (similarity > 0) pairs.Add(CreatePair(itemsA[i], itemsB[j], similarity));
                }
                Report();
            }
            return pairs;
        }

        private static List<ScanItem> CollectItems(string folder, CompareSettings settings)
        {
            var items = new List<ScanItem>();
            var option = settings.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (var path in Directory.GetFiles(folder, "*", option).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                if (settings.Token.IsCancellationRequested) break;
                string ext = Path.GetExtension(path).ToLowerInvariant();
                var pages = ImageExtensions.Contains(ext) ? new[] { 0 }
                          : ext == ".pdf" && settings.UsePdf ? GetPdfPages(path, settings)
                          : Array.Empty<int>();
                if (pages.Length == 0) continue;
                var info = new FileInfo(path);
                items.AddRange(pages.Select(page => new ScanItem { Path = path, Page = page, Date = info.LastWriteTime, Size = info.Length }));
            }
            return items;
        }

        /// <summary>
        /// The indices, from 0, of pages PdfStartPage to PdfEndPage (from 1, both included). Pages
        /// past the end are skipped, and a PDF that cannot be opened gives none.
        /// </summary>
        private static int[] GetPdfPages(string path, CompareSettings settings)
        {
            try
            {
                using var doc = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0));
                int last = Math.Min(settings.PdfEndPage, doc.GetPageCount());
                return Enumerable.Range(settings.PdfStartPage - 1, Math.Max(0, last - settings.PdfStartPage + 1)).ToArray();
            }
            catch { return Array.Empty<int>(); }
        }

        /// <summary>
        /// Only the checked methods are computed, so GetSimilarity sees null for the others. The
        /// MD5 of a PDF is computed once for all its pages. A file that cannot be read or decoded
        /// is left out of the methods that need it.
        /// </summary>
        private static void Analyze(ScanItem item, CompareSettings settings, Dictionary<string, string?> fileHashes)
        {
            if (settings.UseHash)
            {
                if (!fileHashes.TryGetValue(item.Path, out var hash))
                    fileHashes[item.Path] = hash = TryComputeFileHash(item.Path);
                item.FileHash = hash;
            }
            if (!settings.UsePixel && !settings.UseFeature) return;

            item.Resolution = TryDecode(item, bmp =>
            {
                if (settings.UsePixel) item.PixelHash = ComputePixelHash(bmp);
                if (settings.UseFeature) item.PHash = ComputePHash(bmp);
                return bmp.Size;
            });
        }

        private static Size TryDecode(ScanItem item, Func<Bitmap, Size> use)
        {
            try
            {
                using var bmp = ImageAnalysisService.GetImageForProcessing(item.Path, item.Page);
                return use(bmp);
            }
            catch { return Size.Empty; }
        }

        private static string? TryComputeFileHash(string path)
        {
            try
            {
                using var md5 = MD5.Create();
                using var stream = File.OpenRead(path);
                return BitConverter.ToString(md5.ComputeHash(stream));
            }
            catch { return null; }
        }

        /// <summary>
        /// The MD5 of the decoded size and ARGB pixels, so two files match when every pixel has the
        /// same colour, whatever their formats.
        /// </summary>
        private static string ComputePixelHash(Bitmap bmp)
        {
            var data = bmp.LockBits(new Rectangle(Point.Empty, bmp.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new byte[bmp.Width * bmp.Height * 4];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            bmp.UnlockBits(data);
            using var md5 = MD5.Create();
            return $"{bmp.Width}x{bmp.Height}:" + BitConverter.ToString(md5.ComputeHash(pixels));
        }

        /// <summary>
        /// The usual 64-bit DCT perceptual hash: the picture shrunk to 32×32 grey, the DCT's 8×8
        /// lowest frequencies, and one bit for each that is above their median.
        /// </summary>
        private static ulong ComputePHash(Bitmap bmp)
        {
            var grey = new double[32, 32];
            using (var small = new Bitmap(bmp, new Size(32, 32)))
            {
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        var c = small.GetPixel(x, y);
                        grey[y, x] = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
                    }
            }

            var dct = new double[64];
            for (int v = 0; v < 8; v++)
                for (int u = 0; u < 8; u++)
                {
                    double sum = 0;
                    for (int y = 0; y < 32; y++)
                        for (int x = 0; x < 32; x++)
                            sum += grey[y, x] * Cos[u, x] * Cos[v, y];
                    dct[v * 8 + u] = sum;
                }

            var sorted = dct.OrderBy(d => d).ToArray();
            double median = (sorted[31] + sorted[32]) / 2;
            ulong hash = 0;
            for (int i = 0; i < 64; i++)
                if (dct[i] > median) hash |= 1UL << i;
            return hash;
        }

        private static double[,] CreateCosTable()
        {
            var table = new double[8, 32];
            for (int u = 0; u < 8; u++)
                for (int x = 0; x < 32; x++)
                    table[u, x] = Math.Cos((2 * x + 1) * u * Math.PI / 64);
            return table;
        }

        /// <summary>
        /// MD5 and pixel match give 100; pHash gives (64 - Hamming distance) * 100 / 64 when that
        /// reaches the threshold. MD5 looks at the whole file, so a PDF page only matches the same
        /// page of a byte-identical PDF. 0 means the pair is not listed.
        /// </summary>
        private static double GetSimilarity(ScanItem a, ScanItem b, int threshold)
        {
            if (a.FileHash != null && a.FileHash == b.FileHash && a.Page == b.Page) return 100;
            if (a.PixelHash != null && a.PixelHash == b.PixelHash) return 100;
            if (a.PHash.HasValue && b.PHash.HasValue)
            {
                int distance = 0;
                for (ulong bits = a.PHash.Value ^ b.PHash.Value; bits != 0; bits &= bits - 1) distance++;
                double similarity = (64 - distance) * 100.0 / 64;
                if (similarity >= threshold) return similarity;
            }
            return 0;
        }

        private static ImagePair CreatePair(ScanItem a, ScanItem b, double similarity) => new ImagePair
        {
            FileA = a.Path, PageA = a.Page, DateTimeA = a.Date, SizeBytesA = a.Size, ResolutionA = a.Resolution,
            FileB = b.Path, PageB = b.Page, DateTimeB = b.Date, SizeBytesB = b.Size, ResolutionB = b.Resolution,
            Similarity = similarity
        };
    }
}
