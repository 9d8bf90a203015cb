using System;
using System.Drawing;

namespace DoppelHunter.Models
{
    /// <summary>
    /// One listed pair. Page indices count from 0 and are 0 for image files. The texts shown in
    /// the list are made from the date and the byte size.
    /// </summary>
    public class ImagePair
    {
        public string FileA { get; set; } = string.Empty;
        public string FileB { get; set; } = string.Empty;
        public int PageA { get; set; }
        public int PageB { get; set; }
        public DateTime DateTimeA { get; set; }
        public DateTime DateTimeB { get; set; }
        public long SizeBytesA { get; set; }
        public long SizeBytesB { get; set; }
        public Size ResolutionA { get; set; }
        public Size ResolutionB { get; set; }
        public double Similarity { get; set; }

        public string DateA => DateTimeA.ToString("yyyy/MM/dd HH:mm");
        public string DateB => DateTimeB.ToString("yyyy/MM/dd HH:mm");
        public string SizeStrA => FormatSize(SizeBytesA);
        public string SizeStrB => FormatSize(SizeBytesB);

        private static string FormatSize(long bytes) =>
            bytes < 1024 ? $"{bytes} B"
            : bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1} KB"
            : $"{bytes / (1024.0 * 1024.0):F1} MB";
    }
}
