using System.Collections.Generic;

namespace DoppelHunter.Models
{
    /// <summary>
    /// The window's settings as saved between runs. DeleteMode 1 means move to MovePath, and any
    /// other value means the recycle bin.
    /// </summary>
    public class AppConfig
    {
        public string FolderA { get; set; } = string.Empty;
        public string FolderB { get; set; } = string.Empty;
        public bool SameFolder { get; set; }
        public bool UsePixel { get; set; }
        public bool UseHash { get; set; }
        public bool UseFeature { get; set; }
        public bool Recursive { get; set; }
        public bool UsePdf { get; set; }
        public int Threshold { get; set; }
        public int PdfStartPage { get; set; }
        public int PdfEndPage { get; set; }
        public int DeleteMode { get; set; }
        public string MovePath { get; set; } = string.Empty;
        public List<int>? ColumnWidths { get; set; }
    }
}
