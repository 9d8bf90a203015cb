/*
 * Runs CompareImages on small folders built in temporary directories and checks, by file name,
 * which pairs each method lists. MD5 finds byte copies, pixel match finds the same picture in
 * another lossless format, and pHash finds resized or edited pictures that reach the threshold.
 * The tests also cover same-folder and recursive scans, cancelling from the progress event, files
 * that cannot be decoded, and PDF pages chosen by range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using DoppelHunter.Models;
using DoppelHunter.Services;
using Xunit;

namespace DoppelHunter.Tests
{
    public class ImageComparisonServiceTests
    {
        /// <summary>
        /// A service can be passed in so a test can subscribe to ProgressChanged before the run.
        /// </summary>
        private static List<ImagePair> Compare(string folderA, string folderB, CompareSettings settings, ImageComparisonService? service = null) =>
            (service ?? new ImageComparisonService()).CompareImages(folderA, folderB, settings);

        // Each pair as "nameA|nameB", with " pN" after a name for a PDF page index N.
        private static string[] Names(IEnumerable<ImagePair> pairs) => pairs
            .Select(p => Path.GetFileName(p.FileA) + (p.PageA > 0 ? $" p{p.PageA}" : "") + "|" + Path.GetFileName(p.FileB) + (p.PageB > 0 ? $" p{p.PageB}" : ""))
            .OrderBy(n => n).ToArray();

        [Fact]
        public void EachMethodListsWhatItFindsBetweenTwoFolders()
        {
            using var temp = new TempFolder();
            string a = temp.Folder("A"), b = temp.Folder("B");
            using (var shapes = TestFiles.Shapes())
            {
                shapes.Save(Path.Combine(a, "pic.png"), ImageFormat.Png);
                shapes.Save(Path.Combine(b, "pic.bmp"), ImageFormat.Bmp);
                using var small = new Bitmap(shapes, new Size(300, 225));
                small.Save(Path.Combine(b, "small.jpg"), ImageFormat.Jpeg);
            }
            using (var other = TestFiles.Unrelated()) other.Save(Path.Combine(a, "other.png"), ImageFormat.Png);
            File.Copy(Path.Combine(a, "pic.png"), Path.Combine(b, "copy.png"));

            // A holds pic.png and other.png, and B holds pic.bmp, small.jpg and a byte copy. The
            // run counts 7 steps, 5 items read plus 2 rows of A, so the last report is 100.
            var progress = new List<int>();
            var service = new ImageComparisonService();
            service.ProgressChanged += progress.Add;
            var byHash = Compare(a, b, new CompareSettings { UseHash = true, Threshold = 90 }, service);

            Assert.Equal(new[] { "pic.png|copy.png" }, Names(byHash));
            Assert.Equal(100, progress.Last());
            var pair = byHash[0];
            Assert.Equal(100, pair.Similarity);
            // Only MD5 ran, so this size comes from decoding the file when the pair is built.
            Assert.Equal(new Size(400, 300), pair.ResolutionA);
            Assert.Equal(new FileInfo(pair.FileB).Length, pair.SizeBytesB);
            Assert.Equal(File.GetLastWriteTime(pair.FileA), pair.DateTimeA);

            // Pixel match adds the BMP, whose decoded pixels equal the PNG's, and pHash also adds
            // the JPEG shrunk to 300 × 225. With no method checked, nothing is listed.
            Assert.Equal(new[] { "pic.png|copy.png", "pic.png|pic.bmp" }, Names(Compare(a, b, new CompareSettings { UsePixel = true, Threshold = 90 })));
            Assert.Equal(new[] { "pic.png|copy.png", "pic.png|pic.bmp", "pic.png|small.jpg" }, Names(Compare(a, b, new CompareSettings { UseFeature = true, Threshold = 90 })));
            Assert.Empty(Compare(a, b, new CompareSettings { Threshold = 90 }));
        }

        [Fact]
        public void SameFolderComparesEachPairOnceAndSubfoldersOnlyWhenRecursive()
        {
            using var temp = new TempFolder();
            string a = temp.Folder("A"), sub = temp.Folder("A/sub");
            using (var shapes = TestFiles.Shapes()) shapes.Save(Path.Combine(a, "pic.png"), ImageFormat.Png);
            File.Copy(Path.Combine(a, "pic.png"), Path.Combine(a, "copy.png"));
            File.Copy(Path.Combine(a, "pic.png"), Path.Combine(sub, "deep.png"));

            var flat = new CompareSettings { UseHash = true, SameFolder = true, Threshold = 90 };
            // Items are sorted by path ignoring case, so copy.png comes before pic.png, and the
            // inner loop starting at i + 1 gives that one pair. Folder B is not read in this mode,
            // so an empty string is passed.
            Assert.Equal(new[] { "copy.png|pic.png" }, Names(Compare(a, "", flat)));
            var recursive = new CompareSettings { UseHash = true, SameFolder = true, Recursive = true, Threshold = 90 };
            // Three files make three pairs: none with itself and none twice.
            Assert.Equal(3, Compare(a, "", recursive).Count);
        }

        [Fact]
        public void PHashListsAPairOnlyWhenItReachesTheThreshold()
        {
            using var temp = new TempFolder();
            string a = temp.Folder("A"), b = temp.Folder("B");
            using (var shapes = TestFiles.Shapes()) shapes.Save(Path.Combine(a, "pic.png"), ImageFormat.Png);
            using (var edited = TestFiles.Shapes(edited: true)) edited.Save(Path.Combine(b, "edited.png"), ImageFormat.Png);

            // The edited picture is expected to score at least 50 but below 100. Scores move in
            // steps of 100/64 = 1.5625: with 3 differing bits the score is 95.3125, which is
            // listed at threshold 95 and not at 96.
            double similarity = Assert.Single(Compare(a, b, new CompareSettings { UseFeature = true, Threshold = 50 })).Similarity;
            Assert.InRange(similarity, 50, 99.9);
            int floor = (int)similarity;
            Assert.Single(Compare(a, b, new CompareSettings { UseFeature = true, Threshold = floor }));
            Assert.Empty(Compare(a, b, new CompareSettings { UseFeature = true, Threshold = floor + 1 }));
        }

        [Fact]
        public void StopEndsTheRunWithoutThrowing()
        {
            using var temp = new TempFolder();
            string a = temp.Folder("A");
            using (var shapes = TestFiles.Shapes())
                for (int i = 0; i < 5; i++) shapes.Save(Path.Combine(a, $"pic{i}.png"), ImageFormat.Png);

            using var cts = new CancellationTokenSource();
            var service = new ImageComparisonService();
            // Five files make 10 steps, so the first step, after reading one item, raises 10% and
            // cancels. The next check then returns the empty list.
            service.ProgressChanged += _ => cts.Cancel();
            var settings = new CompareSettings { UseHash = true, UseFeature = true, SameFolder = true, Threshold = 90, Token = cts.Token };

            Assert.Empty(Compare(a, "", settings, service));
            Assert.True(cts.IsCancellationRequested);
        }

        [Fact]
        public void AFileWithNoPictureInsideIsLeftOutOfThePixelMethodsOnly()
        {
            using var temp = new TempFolder();
            string a = temp.Folder("A"), b = temp.Folder("B");
            // The text file fails to decode, so it has no pixel hash, pHash or size, yet both
            // copies still match by MD5.
            File.WriteAllText(Path.Combine(a, "broken.jpg"), "not a picture");
            File.Copy(Path.Combine(a, "broken.jpg"), Path.Combine(b, "broken.jpg"));
            using (var shapes = TestFiles.Shapes()) shapes.Save(Path.Combine(a, "pic.png"), ImageFormat.Png);
            File.Copy(Path.Combine(a, "pic.png"), Path.Combine(b, "pic.png"));

            var pairs = Compare(a, b, new CompareSettings { UseHash = true, UsePixel = true, UseFeature = true, Threshold = 90 });

            Assert.Equal(new[] { "broken.jpg|broken.jpg", "pic.png|pic.png" }, Names(pairs));
            Assert.Equal(Size.Empty, pairs.Single(p => p.FileA.EndsWith("broken.jpg")).ResolutionA);
        }

        [Fact]
        public void PdfPagesInTheRangeAreComparedAsPictures()
        {
            using var temp = new TempFolder();
            string a = temp.Folder("A"), b = temp.Folder("B");
            string pdf = Path.Combine(a, "doc.pdf");
            // Two pages are drawn with PDF fill commands, and bad.pdf gives no pages.
            TestFiles.WritePdf(pdf, "0 0 1 rg 20 20 80 110 re f", "1 0 0 rg 100 50 90 90 re f 0 g 10 10 50 30 re f");
            File.WriteAllText(Path.Combine(a, "bad.pdf"), "%PDF-1.4 no pages");
            File.Copy(pdf, Path.Combine(b, "doc.pdf"));
            // Page index 1, the second page, is rendered, checked to sit on white, and saved into
            // B as a PNG for pHash to find.
            using (var page2 = ImageAnalysisService.GetImageForProcessing(pdf, 1))
            {
                Assert.Equal(Color.White.ToArgb(), page2.GetPixel(0, 0).ToArgb());
                page2.Save(Path.Combine(b, "page2.png"), ImageFormat.Png);
            }

            var settings = new CompareSettings { UseHash = true, UseFeature = true, Threshold = 90, UsePdf = true, PdfStartPage = 1, PdfEndPage = 2 };
            var pairs = Compare(a, b, settings);
            // Names leaves out "p0", so "doc.pdf|doc.pdf" is the two first pages. MD5 pairs a page
            // only with the same page of the copy, and the rendered PNG matches the second page.
            Assert.Equal(new[] { "doc.pdf p1|doc.pdf p1", "doc.pdf p1|page2.png", "doc.pdf|doc.pdf" }, Names(pairs));
            Assert.Equal(new Size(200, 150), pairs[0].ResolutionA);

            // Starting at page 2 keeps only index 1: last = min(2, 2) = 2, and the range holds 2 -
            // 2 + 1 = 1 page. Without PDFs, A has no items, so nothing is listed.
            settings.PdfStartPage = 2;
            Assert.Equal(new[] { "doc.pdf p1|doc.pdf p1", "doc.pdf p1|page2.png" }, Names(Compare(a, b, settings)));
            settings.UsePdf = false;
            Assert.Empty(Compare(a, b, settings));
        }
    }
}
