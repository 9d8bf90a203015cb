using System.Threading;

namespace DoppelHunter.Models
{
    /// <summary>
    /// The options of one comparison run, taken from the window when "比較実行" is pressed.
    /// PDF pages count from 1 here, both ends included.
    /// </summary>
    public class CompareSettings
    {
        public bool UsePixel { get; set; }
        public bool UseHash { get; set; }
        public bool UseFeature { get; set; }
        public int Threshold { get; set; }
        public bool SameFolder { get; set; }
        public bool Recursive { get; set; }
        public bool UsePdf { get; set; }
        public int PdfStartPage { get; set; }
        public int PdfEndPage { get; set; }
        public CancellationToken Token { get; set; }
    }
}
