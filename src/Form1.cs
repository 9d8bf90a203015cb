/*
 * Provides the main window of an image duplicate finder: the user picks folder A and folder B (or
 * one folder in same-folder mode), chooses comparison methods, and runs ImageComparisonService on
 * a worker thread. The returned ImagePair list fills a ListView whose rows each carry their pair
 * in Tag, and those rows drive the side-by-side preview, the open actions and the delete-or-move
 * actions. The fields folderA, folderB and duplicatePairs hold state shared by the handlers, while
 * _cts and _thumbCts cancel the comparison and the thumbnail loader. Settings are restored on Load
 * and saved on FormClosing through SettingsService. Layout is computed by hand on every resize
 * instead of by docking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DoppelHunter.Models;
using DoppelHunter.Services;

namespace DoppelHunter
{
    public class Form1 : Form
    {
        /// <summary>
        /// The chosen folders live in these fields, set by the dialogs, drag-drop or loaded
        /// settings; the read-only text boxes only display them, so same-folder mode can show
        /// placeholder text in txtFolderB without losing folderB.
        /// </summary>
        private string folderA = string.Empty;
        private string folderB = string.Empty;
        /// <summary>
        /// Replaced wholesale by each comparison result; pairs are removed one by one as their
        /// files are deleted or moved.
        /// </summary>
        private List<ImagePair> duplicatePairs = new List<ImagePair>();
        /// <summary>
        /// While true, ListView_SelectedIndexChanged returns at once, so bulk selection changes do
        /// not reload the preview for every row.
        /// </summary>
        private bool _isUpdatingSelection = false;
        /// <summary>
        /// Non-null only while a comparison runs; the compare handler's finally disposes it and
        /// sets it to null, so Stop after that is a no-op.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Created by each thumbnail pass and cancelled when a new comparison starts, so a stale
        /// pass stops filling the image list.
        /// </summary>
        private CancellationTokenSource? _thumbCts;
        private readonly ImageComparisonService _comparisonService = new ImageComparisonService();
        // The preview labels share these two fonts, so each selection change does not create new ones.
        private readonly Font _previewBoldFont = new Font("Yu Gothic UI", 9f, FontStyle.Bold);
        private readonly Font _previewNormalFont = new Font("Yu Gothic UI", 9f, FontStyle.Regular);

        /// <summary>
        /// Owns the ImageList created in InitializeComponent and is disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer? components;
        private Panel panelTop;
        private Panel panelMiddle;
        private Panel panelToolbar;
        private Panel panelBottom;
        private Panel panelPreviewLeft;
        private Panel panelPreviewRight;
        private Label lblFolderA;
        private Label lblFolderB;
        private TextBox txtFolderA;
        private TextBox txtFolderB;
        private Button btnFolderA;
        private Button btnFolderB;
        private CheckBox chkSameFolder;
        private Button btnCompare;
        private Button btnStop;
        private CheckBox chkPixel;
        private CheckBox chkHash;
        private CheckBox chkFeature;
        private CheckBox chkRecursive;
        private CheckBox chkPdf;
        private Label lblPdfPage;
        private NumericUpDown numPdfStart;
        private Label lblPdfTo;
        private NumericUpDown numPdfEnd;
        private Label lblPdfSuffix;
        private NumericUpDown numThreshold;
        private Label lblThreshold;
        private ListView listView;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Button btnDeleteA;
        private Button btnDeleteB;
        private Button btnSelectAll;
        private Button btnDeselectAll;
        private GroupBox grpDeleteMode;
        private RadioButton rbRecycleBin;
        private RadioButton rbMoveToFolder;
        private TextBox txtMovePath;
        private Button btnBrowseMovePath;
        private PictureBox picA;
        private PictureBox picB;
        private Label lblFileA;
        private Label lblFileB;
        private Label lblResA;
        private Label lblSizeBytesA;
        private Label lblDateA;
        private Label lblResB;
        private Label lblSizeBytesB;
        private Label lblDateB;
        private Label lblPreviewA;
        private Label lblPreviewB;
        private ImageList imageList;
        private ToolTip toolTip;
        private ContextMenuStrip contextMenuListView;

        /// <summary>
        /// Controls must exist before SetupUI changes their docking; settings are applied only on
        /// Load, once the whole control tree is built.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            SetupUI();
            InitializeServiceEvents();
            this.Load += (s, e) => LoadSettings();
            this.FormClosing += (s, e) => SaveSettings();
        }

        private void SetupUI()
        {
            this.Text = "DoppelHunter (画像重複検出ツール)";
            // Extracting the icon can fail, and the form then keeps its default icon.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            this.MinimumSize = new Size(1100, 800);
            this.Size = new Size(1300, 900);
            this.BackColor = Color.FromArgb(18, 18, 28);
            this.ForeColor = Color.FromArgb(220, 220, 240);
            this.Font = new Font("Yu Gothic UI", 9.5f);

            // DockStyle.None に明示的に戻して PerformManualLayout の手動配置と競合しないようにします。
            panelTop.Dock = panelMiddle.Dock = listView.Dock = panelBottom.Dock = DockStyle.None;

            // Every resize recomputes all bounds; the direct call sizes the controls before the
            // form is first shown.
            this.Resize += (s, e) => PerformManualLayout();
            PerformManualLayout();
        }

        /// <summary>
        /// CompareImages runs inside Task.Run, so progress can arrive on a worker thread and is
        /// marshalled to the UI thread; pct must stay within the bar's default 0–100 range or
        /// setting Value throws.
        /// </summary>
        private void InitializeServiceEvents()
        {
            _comparisonService.ProgressChanged += (pct) =>
            {
                if (InvokeRequired) BeginInvoke(new Action(() => progressBar.Value = pct));
                else progressBar.Value = pct;
            };
        }

        /// <summary>
        /// A null config leaves every control at its designer default.
        /// </summary>
        private void LoadSettings()
        {
            var config = SettingsService.Load();
            if (config == null) return;

            // folderB is set before chkSameFolder, so if that check state changes,
            // ChkSameFolder_CheckedChanged already reads the loaded folderB.
            txtFolderA.Text = folderA = config.FolderA;
            txtFolderB.Text = folderB = config.FolderB;
            chkSameFolder.Checked = config.SameFolder;
            chkPixel.Checked = config.UsePixel;
            chkHash.Checked = config.UseHash;
            chkFeature.Checked = config.UseFeature;
            chkRecursive.Checked = config.Recursive;
            chkPdf.Checked = config.UsePdf;
            // Clamped to the control's 50–100 range because an out-of-range Value throws, e.g. a
            // stored 30 becomes 50 and 120 becomes 100.
            numThreshold.Value = Math.Min(Math.Max(config.Threshold, 50), 100);
            // Lower bound of 1 matches the NumericUpDown Minimum.
            numPdfStart.Value = Math.Max(1, config.PdfStartPage);
            numPdfEnd.Value = Math.Max(1, config.PdfEndPage);
            
            // 1 means move to a folder, and any other value falls back to the recycle bin;
            // checking the radio button also enables the move-path box and its browse button.
            if (config.DeleteMode == 1) rbMoveToFolder.Checked = true;
            else rbRecycleBin.Checked = true;
            
            txtMovePath.Text = config.MovePath;

            if (config.ColumnWidths != null)
            {
                // Applies only as many widths as both lists have, so extra or missing stored
                // widths are ignored.
                for (int i = 0; i < config.ColumnWidths.Count && i < listView.Columns.Count; i++)
                    listView.Columns[i].Width = config.ColumnWidths[i];
            }
        }

        private void SaveSettings()
        {
            // Saves the folder fields, not the text boxes, so the same-folder placeholder text is
            // never persisted; column widths are stored in column order, as LoadSettings reads
            // them.
            var config = new AppConfig
            {
                FolderA = folderA,
                FolderB = folderB,
                SameFolder = chkSameFolder.Checked,
                UsePixel = chkPixel.Checked,
                UseHash = chkHash.Checked,
                UseFeature = chkFeature.Checked,
                Recursive = chkRecursive.Checked,
                UsePdf = chkPdf.Checked,
                Threshold = (int)numThreshold.Value,
                PdfStartPage = (int)numPdfStart.Value,
                PdfEndPage = (int)numPdfEnd.Value,
                DeleteMode = rbMoveToFolder.Checked ? 1 : 0,
                MovePath = txtMovePath.Text,
                ColumnWidths = listView.Columns.Cast<ColumnHeader>().Select(c => c.Width).ToList()
            };
            SettingsService.Save(config);
        }

        private void PerformManualLayout()
        {
            int w = this.ClientSize.Width;
            int h = this.ClientSize.Height;
            // Skips tiny or zero client heights, e.g. when minimized, where the formulas below
            // would give negative sizes.
            if (h < 500) return;

            panelTop.Bounds = new Rectangle(0, 0, w, 160);
            lblPdfPage.Location = new Point(310, 124);
            numPdfStart.Location = new Point(345, 122);
            lblPdfTo.Location = new Point(400, 124);
            numPdfEnd.Location = new Point(420, 122);
            lblPdfSuffix.Location = new Point(475, 124);

            // Top band fixed at 160 px, middle gets 45% of the rest, bottom the remainder; for h =
            // 860: rest 700, middleH 315, botH 385, list height 191.
            int middleH = (int)((h - 160) * 0.45);
            panelMiddle.Bounds = new Rectangle(0, 160, w, middleH);
            panelToolbar.Bounds = new Rectangle(0, 0, w, 120);
            // The list sits below the 120 px toolbar, inside panelMiddle's coordinates.
            listView.Bounds = new Rectangle(16, 120, w - 32, middleH - 124);

            int botH = h - 160 - middleH;
            panelBottom.Bounds = new Rectangle(0, 160 + middleH, w, botH);
            UpdatePreviewCardLayout(w, botH);
        }

        /// <summary>
        /// Two equal cards with 16 px outer margins and a 16 px gap; for w = 1284: cardW 618, right
        /// card at x 650, image width 401, info column at x 425 with width 181.
        /// </summary>
        private void UpdatePreviewCardLayout(int w, int botH)
        {
            int cardW = (w - 48) / 2;
            int cardH = botH - 24;
            panelPreviewLeft.Bounds = new Rectangle(16, 8, cardW, cardH);
            panelPreviewRight.Bounds = new Rectangle(w - 16 - cardW, 8, cardW, cardH);

            int innerW = (int)(cardW * 0.65);
            int infoX = innerW + 24;
            int infoW = cardW - infoX - 12;
            
            var imgRect = new Rectangle(12, 36, innerW, cardH - 48);
            // Each PictureBox is in its own card and coordinates are card-relative, so both can
            // share one rectangle.
            picA.Bounds = picB.Bounds = imgRect;
            
            var infoRect = new Rectangle(infoX, 36, infoW, 80);
            lblFileB.Bounds = lblFileA.Bounds = infoRect;

            lblResB.Location = lblResA.Location = new Point(infoX, 120);
            lblSizeBytesB.Location = lblSizeBytesA.Location = new Point(infoX, 145);
            lblDateB.Location = lblDateA.Location = new Point(infoX, 170);
        }

        /// <summary>
        /// Validates the input, locks the UI, runs the comparison off the UI thread and, once
        /// awaited back on the UI thread, fills the list and starts the thumbnails.
        /// </summary>
        private async void BtnCompare_Click(object? sender, EventArgs e)
        {
            if (!ValidateInputs()) return;

            SetUIState(true);
            listView.Items.Clear();
            duplicatePairs.Clear();
            _thumbCts?.Cancel();
            _cts = new CancellationTokenSource();
            // Control values are captured here on the UI thread, so the worker never touches
            // controls.
            var settings = CreateCompareSettings(_cts.Token);

            try
            {
                // Runs on a thread-pool thread; the continuation resumes on the UI thread, which
                // is why the list can be filled directly afterwards.
                duplicatePairs = await Task.Run(() => _comparisonService.CompareImages(folderA, folderB, settings));
                PopulateListView();
                // Not awaited so the status and UI unlock happen at once; failures inside the
                // loader are swallowed there.
                _ = LoadThumbnailsAsync();
                lblStatus.Text = settings.Token.IsCancellationRequested ? "中断されました。" : $"比較完了: {duplicatePairs.Count} 組発見";
            }
            catch (Exception ex) { MessageBox.Show("エラー: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { SetUIState(false); _cts?.Dispose(); _cts = null; }
        }

        private bool ValidateInputs()
        {
            // Folder B is required only when same-folder mode is off.
            if (string.IsNullOrEmpty(folderA) || (!chkSameFolder.Checked && string.IsNullOrEmpty(folderB)))
            {
                MessageBox.Show("比較対象のフォルダを選択してください。", "情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        private CompareSettings CreateCompareSettings(CancellationToken token) => new CompareSettings
        {
            UsePixel = chkPixel.Checked,
            UseHash = chkHash.Checked,
            UseFeature = chkFeature.Checked,
            Threshold = (int)numThreshold.Value,
            SameFolder = chkSameFolder.Checked,
            Recursive = chkRecursive.Checked,
            UsePdf = chkPdf.Checked,
            PdfStartPage = (int)numPdfStart.Value,
            PdfEndPage = (int)numPdfEnd.Value,
            Token = token
        };

        /// <summary>
        /// Only signals cancellation; the compare handler's finally restores the buttons when the
        /// worker returns.
        /// </summary>
        private void BtnStop_Click(object? sender, EventArgs e)
        {
            _cts?.Cancel();
            btnStop.Enabled = false;
            lblStatus.Text = "停止中...";
        }

        private void SetUIState(bool isBusy)
        {
            btnCompare.Enabled = !isBusy;
            btnStop.Enabled = isBusy;
            progressBar.Visible = isBusy;
            if (!isBusy) progressBar.Value = 0;
        }

        /// <summary>
        /// Clearing the image list restarts thumbnail indexes at 0, which matches the Count-1 index
        /// that LoadThumbnailsAsync assigns.
        /// </summary>
        private void PopulateListView()
        {
            listView.Items.Clear();
            imageList.Images.Clear();
            listView.SmallImageList = imageList;
            listView.BeginUpdate();
            for (int i = 0; i < duplicatePairs.Count; i++)
            {
                var item = CreateListViewItem(duplicatePairs[i], i + 1);
                listView.Items.Add(item);
            }
            listView.EndUpdate();
        }

        /// <summary>
        /// Subitems must follow the eight column order, because ApplyItemStyling addresses indexes
        /// 2, 3, 5 and 6.
        /// </summary>
        private ListViewItem CreateListViewItem(ImagePair pair, int index)
        {
            var item = new ListViewItem(index.ToString()) { UseItemStyleForSubItems = false, Tag = pair };
            // Pages are zero-based and shown 1-based, only when above 0; PageA 2 yields " [P3]",
            // and page 0 shows no suffix.
            string pageSuffixA = pair.PageA > 0 ? $" [P{pair.PageA + 1}]" : "";
            string pageSuffixB = pair.PageB > 0 ? $" [P{pair.PageB + 1}]" : "";

            item.SubItems.Add(Path.GetFileName(pair.FileA) + pageSuffixA);
            item.SubItems.Add(pair.DateA);
            item.SubItems.Add(pair.SizeStrA);
            item.SubItems.Add(Path.GetFileName(pair.FileB) + pageSuffixB);
            item.SubItems.Add(pair.DateB);
            item.SubItems.Add(pair.SizeStrB);
            item.SubItems.Add(pair.Similarity.ToString() + "%");

            ApplyItemStyling(item, pair);
            return item;
        }

        /// <summary>
        /// Tints the row by similarity (99.5 → red, 95 → amber, 80 → blue, all at alpha 40) and
        /// highlights the newer date and the larger size; equal values highlight neither side.
        /// </summary>
        private void ApplyItemStyling(ListViewItem item, ImagePair pair)
        {
            var highlightYellow = Color.FromArgb(255, 235, 156);
            var boldFont = new Font(listView.Font, FontStyle.Bold);
            var rowColor = pair.Similarity >= 99.0 ? Color.FromArgb(40, 180, 80, 80)
                         : pair.Similarity >= 90.0 ? Color.FromArgb(40, 180, 140, 50)
                         : Color.FromArgb(40, 80, 120, 180);

            foreach (ListViewItem.ListViewSubItem sub in item.SubItems)
            {
                sub.BackColor = rowColor;
                sub.ForeColor = Color.FromArgb(230, 230, 255);
            }

            // Subitem 2 is date A and subitem 5 is date B.
            if (pair.DateTimeA > pair.DateTimeB)
            { item.SubItems[2].ForeColor = highlightYellow; item.SubItems[2].Font = boldFont; }
            else if (pair.DateTimeB > pair.DateTimeA)
            { item.SubItems[5].ForeColor = highlightYellow; item.SubItems[5].Font = boldFont; }

            // Subitem 3 is size A and subitem 6 is size B.
            if (pair.SizeBytesA > pair.SizeBytesB)
            { item.SubItems[3].ForeColor = highlightYellow; item.SubItems[3].Font = boldFont; }
            else if (pair.SizeBytesB > pair.SizeBytesA)
            { item.SubItems[6].ForeColor = highlightYellow; item.SubItems[6].Font = boldFont; }
        }

        /// <summary>
        /// Runs on the UI thread, since it is started from a UI handler, so Invoke runs the
        /// delegate directly; only side A gets a thumbnail, in list order.
        /// </summary>
        private async Task LoadThumbnailsAsync()
        {
            _thumbCts = new CancellationTokenSource();
            var token = _thumbCts.Token;
            try
            {
                for (int i = 0; i < listView.Items.Count; i++)
                {
                    if (token.IsCancellationRequested) break;
                    var item = listView.Items[i];
                    var pair = (ImagePair)item.Tag;
                    try
                    {
                        using var bmp = ImageAnalysisService.GetImageForProcessing(pair.FileA, pair.PageA);
                        // Made at the image list's own size, so the image list does not have to
                        // rescale it. The image list keeps this bitmap and draws from it later, so
                        // it is not disposed here.
                        var thumb = new Bitmap(bmp, imageList.ImageSize);
                        // The index is taken from the current count, so a failed item earlier does
                        // not shift the indexes of later ones.
                        this.Invoke(new Action(() => { imageList.Images.Add(thumb); item.ImageIndex = imageList.Images.Count - 1; }));
                    }
                    catch { }
                    // Yields every fifth item so the UI stays responsive; a cancelled token makes
                    // Delay throw, which the outer catch turns into a quiet stop.
                    if (i % 5 == 0) await Task.Delay(1, token);
                }
            }
            catch { }
        }

        private void ListView_SelectedIndexChanged(object? sender, EventArgs e)
        {
            // Only the first selected row is previewed.
            if (_isUpdatingSelection || listView.SelectedItems.Count == 0) return;
            var pair = (ImagePair)listView.SelectedItems[0].Tag;
            UpdatePreview(pair);
        }

        private void UpdatePreview(ImagePair pair)
        {
            LoadPreviewImage(picA, pair.FileA, pair.PageA);
            LoadPreviewImage(picB, pair.FileB, pair.PageB);
            lblFileA.Text = pair.PageA > 0 ? $"{pair.FileA} (P{pair.PageA + 1})" : pair.FileA;
            lblFileB.Text = pair.PageB > 0 ? $"{pair.FileB} (P{pair.PageB + 1})" : pair.FileB;
            UpdatePreviewLabels(pair);
        }

        /// <summary>
        /// The larger resolution, larger byte size and newer date are drawn in bold gold; ties
        /// leave both sides plain.
        /// </summary>
        private void UpdatePreviewLabels(ImagePair p)
        {
            lblResA.Text = $"解像度: {p.ResolutionA.Width} × {p.ResolutionA.Height}";
            lblSizeBytesA.Text = "サイズ: " + p.SizeStrA;
            lblDateA.Text = "更新日: " + p.DateA;
            lblResB.Text = $"解像度: {p.ResolutionB.Width} × {p.ResolutionB.Height}";
            lblSizeBytesB.Text = "サイズ: " + p.SizeStrB;
            lblDateB.Text = "更新日: " + p.DateB;

            var goldColor = Color.FromArgb(255, 215, 0);
            var stdColor = Color.FromArgb(200, 200, 240);

            // Pixel counts are multiplied as long, so large dimensions cannot overflow int;
            // 1920×1080 = 2,073,600 beats 1280×720 = 921,600.
            SetLabelStyle(lblResA, lblResB, (long)p.ResolutionA.Width * p.ResolutionA.Height, (long)p.ResolutionB.Width * p.ResolutionB.Height, _previewBoldFont, _previewNormalFont, goldColor, stdColor);
            SetLabelStyle(lblSizeBytesA, lblSizeBytesB, p.SizeBytesA, p.SizeBytesB, _previewBoldFont, _previewNormalFont, goldColor, stdColor);
            SetLabelStyle(lblDateA, lblDateB, p.DateTimeA, p.DateTimeB, _previewBoldFont, _previewNormalFont, goldColor, stdColor);
        }

        private void SetLabelStyle<T>(Label lblA, Label lblB, T valA, T valB, Font bold, Font normal, Color gold, Color std) where T : IComparable<T>
        {
            // Positive highlights A, negative highlights B, and zero highlights neither.
            int res = valA.CompareTo(valB);
            lblA.Font = res > 0 ? bold : normal;
            lblA.ForeColor = res > 0 ? gold : std;
            lblB.Font = res < 0 ? bold : normal;
            lblB.ForeColor = res < 0 ? gold : std;
        }

        private void LoadPreviewImage(PictureBox pic, string path, int page = 0)
        {
            // The loaded bitmap is copied so the PictureBox owns an image independent of the
            // disposed source; on failure the already disposed old image is replaced by null so it
            // is not painted.
            try { pic.Image?.Dispose(); using var bmp = ImageAnalysisService.GetImageForProcessing(path, page); pic.Image = new Bitmap(bmp); }
            catch { pic.Image = null; }
        }

        private void BtnDeleteA_Click(object? sender, EventArgs e) => ExecuteFileAction(true);
        private void BtnDeleteB_Click(object? sender, EventArgs e) => ExecuteFileAction(false);

        /// <summary>
        /// Deletes or moves the chosen side of every selected row; a failed file keeps its row and
        /// is only written to debug output.
        /// </summary>
        private void ExecuteFileAction(bool deleteA)
        {
            if (listView.SelectedItems.Count == 0) return;
            bool isMove = rbMoveToFolder.Checked;
            string action = isMove ? "移動" : "削除";

            if (MessageBox.Show($"選択された {listView.SelectedItems.Count} 件を{action}しますか?", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // Copied to a list first, because removing items changes SelectedItems during
            // enumeration.
            foreach (ListViewItem item in listView.SelectedItems.Cast<ListViewItem>().ToList())
            {
                var pair = (ImagePair)item.Tag;
                string path = deleteA ? pair.FileA : pair.FileB;
                try
                {
                    if (isMove) FileService.MoveWithUniqueName(path, txtMovePath.Text);
                    else FileService.DeleteToRecycleBin(path);
                    listView.Items.Remove(item);
                    duplicatePairs.Remove(pair);
                }
                catch (Exception ex) { Debug.WriteLine(ex.Message); }
            }
            // The previewed files may be gone, so both previews are cleared.
            picA.Image?.Dispose(); picB.Image?.Dispose();
            (picA.Image, picB.Image) = (null, null);
        }

        private void OpenFileLocation(bool sideA)
        {
            if (listView.SelectedItems.Count == 0) return;
            var pair = (ImagePair)listView.SelectedItems[0].Tag;
            string path = sideA ? pair.FileA : pair.FileB;
            // Opens Explorer with the file selected; missing files are skipped silently.
            if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"");
        }

        private void ListView_MouseDoubleClick(object? sender, MouseEventArgs e)
        {
            var info = listView.HitTest(e.Location);
            if (info.Item?.Tag is ImagePair pair && info.SubItem != null)
            {
                int colIdx = info.Item.SubItems.IndexOf(info.SubItem);
                // Columns 1–3 belong to A and 4–6 to B; the number and similarity columns map to
                // an empty path, which File.Exists rejects, so nothing opens.
                string path = (colIdx >= 1 && colIdx <= 3) ? pair.FileA : (colIdx >= 4 && colIdx <= 6) ? pair.FileB : "";
                if (File.Exists(path)) Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
        }

        private void BtnFolderA_Click(object? sender, EventArgs e)
        {
            // The dialog starts at the current folder A.
            using (var dlg = new FolderBrowserDialog { Description = "フォルダ A を選択", SelectedPath = folderA })
                if (dlg.ShowDialog() == DialogResult.OK) { folderA = dlg.SelectedPath; txtFolderA.Text = folderA; }
        }
        private void BtnFolderB_Click(object? sender, EventArgs e)
        {
            // The dialog starts at the current folder B.
            using (var dlg = new FolderBrowserDialog { Description = "フォルダ B を選択", SelectedPath = folderB })
                if (dlg.ShowDialog() == DialogResult.OK) { folderB = dlg.SelectedPath; txtFolderB.Text = folderB; }
        }
        private void ChkSameFolder_CheckedChanged(object? sender, EventArgs e)
        {
            // folderB itself is kept, so unchecking restores its text.
            txtFolderB.Enabled = btnFolderB.Enabled = !chkSameFolder.Checked;
            txtFolderB.Text = chkSameFolder.Checked ? "(同一フォルダ内モード)" : folderB;
            txtFolderB.BackColor = chkSameFolder.Checked ? Color.FromArgb(40, 40, 50) : Color.FromArgb(36, 36, 54);
        }

        private void TextBox_DragEnter(object? sender, DragEventArgs e)
        {
            // Only file-system drops get the Copy effect; other data is refused.
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }

        private void TextBox_DragDrop(object? sender, DragEventArgs e)
        {
            if (e.Data == null) return;
            var paths = (string[]?)e.Data.GetData(DataFormats.FileDrop);
            // Only the first dropped path is used, and only if it is a directory; for txtMovePath
            // just the text changes.
            if (paths != null && paths.Length > 0 && Directory.Exists(paths[0]))
            {
                ((TextBox?)sender)!.Text = paths[0];
                if (sender == txtFolderA) folderA = paths[0]; else if (sender == txtFolderB) folderB = paths[0];
            }
        }

        /// <summary>
        /// Selects all rows with per-row preview updates suppressed, then makes a single call to
        /// preview the first row.
        /// </summary>
        private void BtnSelectAll_Click(object? sender, EventArgs e) { _isUpdatingSelection = true; foreach (ListViewItem item in listView.Items) item.Selected = true; _isUpdatingSelection = false; ListView_SelectedIndexChanged(null, EventArgs.Empty); }
        /// <summary>
        /// Clears both previews here because the selection handler returns early when nothing is
        /// selected.
        /// </summary>
        private void BtnDeselectAll_Click(object? sender, EventArgs e) { _isUpdatingSelection = true; foreach (ListViewItem item in listView.Items) item.Selected = false; _isUpdatingSelection = false; picA.Image?.Dispose(); picB.Image?.Dispose(); (picA.Image, picB.Image) = (null, null); }

        protected override void Dispose(bool disposing) { if (disposing && components != null) components.Dispose(); base.Dispose(disposing); }

        #region Designer generated code
        /// <summary>
        /// Builds every control with docking that SetupUI later disables, defines the column order
        /// that the subitem indexes rely on, and wires all events.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            var darkBg = Color.FromArgb(18, 18, 28);
            var panelBg = Color.FromArgb(28, 28, 42);
            var controlBg = Color.FromArgb(36, 36, 54);
            var accentBlue = Color.FromArgb(99, 102, 241);
            var accentPink = Color.FromArgb(236, 72, 153);
            var textMuted = Color.FromArgb(200, 200, 240);
            var textLight = Color.FromArgb(220, 220, 240);
            var textForm = Color.FromArgb(220, 220, 240);
            var borderColor = Color.FromArgb(55, 55, 80);
            var fontBold = new Font("Yu Gothic UI", 9f, FontStyle.Bold);
            var fontNorm = new Font("Yu Gothic UI", 9f, FontStyle.Regular);
            var fontMono = new Font("Consolas", 8.5f, FontStyle.Regular);
            var fontSmall = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular);

            this.imageList = new ImageList(this.components) { ImageSize = new Size(24, 24), ColorDepth = ColorDepth.Depth32Bit };

            panelTop = new Panel { Dock = DockStyle.Top, Height = 160, BackColor = panelBg, Padding = new Padding(16, 12, 16, 12) };
            lblFolderA = MakeLabel("📁 フォルダ A", fontBold, textForm, new Point(16, 20));
            txtFolderA = new TextBox { Location = new Point(100, 16), Size = new Size(720, 26), BackColor = controlBg, ForeColor = textLight, BorderStyle = BorderStyle.FixedSingle, Font = fontMono, ReadOnly = true, AllowDrop = true };
            btnFolderA = MakeButton("選択...", new Point(830, 14), new Size(90, 28), accentBlue, Color.White, fontNorm);

            lblFolderB = MakeLabel("📁 フォルダ B", fontBold, textForm, new Point(16, 54));
            txtFolderB = new TextBox { Location = new Point(100, 50), Size = new Size(720, 26), BackColor = controlBg, ForeColor = textLight, BorderStyle = BorderStyle.FixedSingle, Font = fontMono, ReadOnly = true, AllowDrop = true };
            btnFolderB = MakeButton("選択...", new Point(830, 48), new Size(90, 28), accentBlue, Color.White, fontNorm);
            chkSameFolder = new CheckBox { Text = "同一フォルダ内", Location = new Point(930, 50), AutoSize = true, ForeColor = textLight, Font = fontNorm, BackColor = Color.Transparent };

            chkPixel = new CheckBox { Text = "ピクセル一致", Checked = false, Location = new Point(100, 90), AutoSize = true, ForeColor = textLight, Font = fontNorm };
            chkHash = new CheckBox { Text = "MD5ハッシュ", Checked = true, Location = new Point(210, 90), AutoSize = true, ForeColor = textLight, Font = fontNorm };
            chkFeature = new CheckBox { Text = "pHash特徴量", Checked = true, Location = new Point(330, 90), AutoSize = true, ForeColor = textLight, Font = fontNorm };
            lblThreshold = MakeLabel("類似度しきい値:", fontNorm, textForm, new Point(460, 92));
            numThreshold = new NumericUpDown { Location = new Point(570, 90), Size = new Size(60, 24), Minimum = 50, Maximum = 100, Value = 90, BackColor = controlBg, ForeColor = textLight };
            var lblPct = MakeLabel("%", fontNorm, textForm, new Point(635, 92));
            chkRecursive = new CheckBox { Text = "サブフォルダ検索", Checked = false, Location = new Point(100, 122), AutoSize = true, ForeColor = textLight, Font = fontNorm };
            chkPdf = new CheckBox { Text = "PDF検索:", Checked = false, Location = new Point(230, 122), AutoSize = true, ForeColor = textLight, Font = fontNorm };
            lblPdfPage = MakeLabel("範囲:", fontNorm, textForm, new Point(310, 124));
            numPdfStart = new NumericUpDown { Location = new Point(345, 122), Size = new Size(50, 24), Minimum = 1, Maximum = 9999, Value = 1, BackColor = controlBg, ForeColor = textLight };
            lblPdfTo = MakeLabel("〜", fontNorm, textForm, new Point(400, 124));
            numPdfEnd = new NumericUpDown { Location = new Point(420, 122), Size = new Size(50, 24), Minimum = 1, Maximum = 9999, Value = 1, BackColor = controlBg, ForeColor = textLight };
            lblPdfSuffix = MakeLabel("ページ", fontNorm, textForm, new Point(475, 124));
            btnCompare = MakeButton("▶ 比較実行", new Point(830, 98), new Size(130, 36), accentPink, Color.White, new Font("Yu Gothic UI", 10f, FontStyle.Bold));
            btnStop = MakeButton("■ 停止", new Point(970, 98), new Size(100, 36), Color.FromArgb(100, 100, 120), Color.White, new Font("Yu Gothic UI", 10f, FontStyle.Bold));
            btnStop.Enabled = false;

            panelTop.Controls.AddRange(new Control[] { lblFolderA, txtFolderA, btnFolderA, lblFolderB, txtFolderB, btnFolderB, chkSameFolder, chkPixel, chkHash, chkFeature, chkRecursive, chkPdf, lblPdfPage, numPdfStart, lblPdfTo, numPdfEnd, lblPdfSuffix, lblThreshold, numThreshold, lblPct, btnCompare, btnStop });

            panelMiddle = new Panel { Dock = DockStyle.Fill, BackColor = darkBg, Padding = new Padding(16, 4, 16, 4) };
            panelToolbar = new Panel { Dock = DockStyle.Top, Height = 120, BackColor = Color.Transparent };
            progressBar = new ProgressBar { Location = new Point(0, 4), Size = new Size(1240, 8), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false, BackColor = controlBg, ForeColor = accentBlue };
            lblStatus = MakeLabel("フォルダを選択して比較を実行してください", fontNorm, textForm, new Point(0, 16));
            btnDeleteA = MakeButton("🗑 選択したA側を削除/移動", new Point(0, 40), new Size(180, 32), Color.FromArgb(180, 60, 60), Color.White, fontNorm);
            btnDeleteB = MakeButton("🗑 選択したB側を削除/移動", new Point(195, 40), new Size(180, 32), Color.FromArgb(180, 60, 60), Color.White, fontNorm);
            btnSelectAll = MakeButton("✅ 全て選択", new Point(390, 40), new Size(110, 32), Color.FromArgb(60, 100, 180), Color.White, fontNorm);
            btnDeselectAll = MakeButton("❌ 全て解除", new Point(510, 40), new Size(110, 32), Color.FromArgb(60, 100, 180), Color.White, fontNorm);
            grpDeleteMode = new GroupBox { Text = "削除/移動の設定", ForeColor = textMuted, Font = fontSmall, Location = new Point(0, 75), Size = new Size(800, 42) };
            rbRecycleBin = new RadioButton { Text = "ゴミ箱へ移動", Checked = true, Location = new Point(12, 16), AutoSize = true, ForeColor = textLight };
            rbMoveToFolder = new RadioButton { Text = "指定フォルダへ移動:", Location = new Point(120, 16), AutoSize = true, ForeColor = textLight };
            txtMovePath = new TextBox { Location = new Point(255, 14), Size = new Size(440, 23), BackColor = controlBg, ForeColor = textLight, BorderStyle = BorderStyle.FixedSingle, Enabled = false, AllowDrop = true };
            btnBrowseMovePath = MakeButton("選択...", new Point(700, 13), new Size(80, 24), accentBlue, Color.White, fontSmall);
            grpDeleteMode.Controls.AddRange(new Control[] { rbRecycleBin, rbMoveToFolder, txtMovePath, btnBrowseMovePath });
            panelToolbar.Controls.AddRange(new Control[] { progressBar, lblStatus, btnDeleteA, btnDeleteB, btnSelectAll, btnDeselectAll, grpDeleteMode });

            contextMenuListView = new ContextMenuStrip();
            var itemContextA = new ToolStripMenuItem("📁 フォルダ A の場所を開く");
            var itemContextB = new ToolStripMenuItem("📁 フォルダ B の場所を開く");
            contextMenuListView.Items.AddRange(new ToolStripItem[] { itemContextA, itemContextB });
            listView = new ListView { View = View.Details, FullRowSelect = true, BackColor = controlBg, ForeColor = textLight, Font = fontMono, BorderStyle = BorderStyle.None, MultiSelect = true, ContextMenuStrip = contextMenuListView };
            listView.Columns.Add("No", 40);
            listView.Columns.Add("ファイル名A", 150);
            listView.Columns.Add("更新日A", 130);
            listView.Columns.Add("サイズA", 80);
            listView.Columns.Add("ファイル名B", 150);
            listView.Columns.Add("更新日B", 130);
            listView.Columns.Add("サイズB", 80);
            listView.Columns.Add("類似度", 70);
            panelMiddle.Controls.Add(listView); panelMiddle.Controls.Add(panelToolbar); panelToolbar.BringToFront();

            panelBottom = new Panel { Dock = DockStyle.Bottom, Height = 420, BackColor = panelBg, Padding = new Padding(16, 8, 16, 16) };
            panelPreviewLeft = MakePreviewCard(controlBg, borderColor, Point.Empty, Size.Empty);
            lblPreviewA = MakeLabel("📷 フォルダ A プレビュー", fontBold, textMuted, new Point(12, 10));
            picA = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = darkBg, Location = new Point(12, 34), Size = new Size(340, 350) };
            lblFileA = new Label { ForeColor = textLight, Font = fontMono, BackColor = Color.Transparent };
            lblResA = new Label { ForeColor = textForm, Font = fontSmall, AutoSize = true };
            lblSizeBytesA = new Label { ForeColor = textForm, Font = fontSmall, AutoSize = true };
            lblDateA = new Label { ForeColor = textForm, Font = fontSmall, AutoSize = true };
            panelPreviewLeft.Controls.AddRange(new Control[] { lblPreviewA, picA, lblFileA, lblResA, lblSizeBytesA, lblDateA });

            panelPreviewRight = MakePreviewCard(controlBg, borderColor, Point.Empty, Size.Empty);
            lblPreviewB = MakeLabel("📷 フォルダ B プレビュー", fontBold, textMuted, new Point(12, 10));
            picB = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = darkBg, Location = new Point(12, 34), Size = new Size(340, 350) };
            lblFileB = new Label { ForeColor = textLight, Font = fontMono, BackColor = Color.Transparent };
            lblResB = new Label { ForeColor = textForm, Font = fontSmall, AutoSize = true };
            lblSizeBytesB = new Label { ForeColor = textForm, Font = fontSmall, AutoSize = true };
            lblDateB = new Label { ForeColor = textForm, Font = fontSmall, AutoSize = true };
            panelPreviewRight.Controls.AddRange(new Control[] { lblPreviewB, picB, lblFileB, lblResB, lblSizeBytesB, lblDateB });
            panelBottom.Controls.AddRange(new Control[] { panelPreviewLeft, panelPreviewRight });

            btnFolderA.Click += BtnFolderA_Click;
            btnFolderB.Click += BtnFolderB_Click;
            chkSameFolder.CheckedChanged += ChkSameFolder_CheckedChanged;
            btnCompare.Click += BtnCompare_Click;
            btnStop.Click += BtnStop_Click;
            btnDeleteA.Click += BtnDeleteA_Click;
            btnDeleteB.Click += BtnDeleteB_Click;
            btnSelectAll.Click += BtnSelectAll_Click;
            btnDeselectAll.Click += BtnDeselectAll_Click;
            listView.SelectedIndexChanged += ListView_SelectedIndexChanged;
            listView.MouseDoubleClick += ListView_MouseDoubleClick;
            itemContextA.Click += (s, e) => OpenFileLocation(true);
            itemContextB.Click += (s, e) => OpenFileLocation(false);
            txtFolderA.DragEnter += TextBox_DragEnter;
            txtFolderA.DragDrop += TextBox_DragDrop;
            txtFolderB.DragEnter += TextBox_DragEnter;
            txtFolderB.DragDrop += TextBox_DragDrop;
            txtMovePath.DragEnter += TextBox_DragEnter;
            txtMovePath.DragDrop += TextBox_DragDrop;

            rbMoveToFolder.CheckedChanged += (s, e) => { txtMovePath.Enabled = rbMoveToFolder.Checked; btnBrowseMovePath.Enabled = rbMoveToFolder.Checked; };
            btnBrowseMovePath.Click += (s, e) => { 
                using (var dlg = new FolderBrowserDialog { Description = "移動先フォルダを選択" }) 
                    if (dlg.ShowDialog() == DialogResult.OK) txtMovePath.Text = dlg.SelectedPath;
            };

            this.toolTip = new ToolTip();
            this.toolTip.SetToolTip(this.chkPixel, "全ピクセルの色を1つずつ比較します。\n見た目が完全に同じであれば、ファイル形式が異なっても一致とみなします。");
            this.toolTip.SetToolTip(this.chkHash, "ファイルのバイナリデータを比較します。\n1ビットでもデータが異なれば不一致となるため、完全に同じファイルを高速に探すのに適しています。");
            this.toolTip.SetToolTip(this.chkFeature, "画像の「特徴」を比較します。\nリサイズや圧縮率の違い、軽微な加工があっても、見た目が似ていれば一致とみなします。");
            this.toolTip.SetToolTip(this.chkRecursive, "指定したフォルダだけでなく、その中のサブフォルダも検索対象に含めます。");
            this.toolTip.SetToolTip(this.chkPdf, "PDFファイルの指定ページを画像としてスキャン対象に含めます。");
            this.toolTip.SetToolTip(this.numThreshold, "pHash比較時に「似ている」と判断する基準（0-100%）です。\n値が大きいほど、より厳密に似ているものだけを抽出します。");
            this.toolTip.SetToolTip(this.numPdfStart, "PDF比較を開始するページ番号（1始まり）です。");
            this.toolTip.SetToolTip(this.numPdfEnd, "PDF比較を終了するページ番号（1始まり）です。");

            this.Controls.Add(panelMiddle); this.Controls.Add(panelBottom); this.Controls.Add(panelTop);
            panelTop.BringToFront(); panelBottom.BringToFront(); panelMiddle.SendToBack();
            this.SuspendLayout();
            this.ResumeLayout(true);
        }

        #region Helpers
        private static Label MakeLabel(string text, Font font, Color fore, Point loc) => new Label { Text = text, Font = font, ForeColor = fore, AutoSize = true, Location = loc, BackColor = Color.Transparent };
        /// <summary>
        /// Flat, borderless button whose hover color is the back color lightened by 20%.
        /// </summary>
        private static Button MakeButton(string text, Point loc, Size size, Color back, Color fore, Font font) { var b = new Button { Text = text, Location = loc, Size = size, BackColor = back, ForeColor = fore, Font = font, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand }; b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(back, 0.2f); return b; }
        /// <summary>
        /// Created with an empty size; UpdatePreviewCardLayout sets the real bounds.
        /// </summary>
        private static Panel MakePreviewCard(Color back, Color border, Point loc, Size size) => new Panel { BackColor = back, Location = loc, Size = size, BorderStyle = BorderStyle.None };
        #endregion
        #endregion
    }
}
