/*
 * Tests the main window end to end through its private fields and handlers, reached by reflection.
 * Each test drops folders onto the text boxes, clicks compare and pumps messages until the status
 * reports completion, then reads the list, previews or saved settings. Each test gets its own
 * temporary folder, and the settings file goes under it through XDG_CONFIG_HOME, so tests share no
 * settings.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DoppelHunter.Models;
using DoppelHunter.Services;
using Xunit;

namespace DoppelHunter.Tests
{
    /// <summary>
    /// Drives the window as the program runs it: shown on this thread, with its own message loop
    /// pumped here. Settings go to a new XDG_CONFIG_HOME, the application data folder under Mono.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        private readonly TempFolder _temp = new TempFolder();

        public Form1Tests()
        {
            // This has to be set before any window or settings call, since SettingsService builds
            // its path from the application data folder each time it is read.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _temp.Folder("config"));
            // Work that the window posts back to its own thread runs on this thread whenever
            // Application.DoEvents pumps.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose() => _temp.Dispose();

        /// <summary>
        /// The name must match one of the window's private fields, or the null-forgiving cast fails
        /// here.
        /// </summary>
        private static T Get<T>(Form1 form, string field) =>
            (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

        private static void Call(Form1 form, string method, params object?[] args) =>
            typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, args);

        /// <summary>
        /// Pumps the message loop every 10 ms until the condition holds or 30 seconds pass, then
        /// asserts it, so a hung run fails instead of blocking.
        /// </summary>
        private static void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        private static Form1 ShowForm()
        {
            var form = new Form1();
            form.Show();
            Application.DoEvents();
            return form;
        }

        /// <summary>
        /// Calls the drop handler directly with a file-drop payload of one path, the same shape a
        /// real drag gives.
        /// </summary>
        private static void Drop(Form1 form, string textBox, string folder) =>
            Call(form, "TextBox_DragDrop", Get<TextBox>(form, textBox),
                new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { folder }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));

        private static Form1 ShowAndCompare(string a, string b)
        {
            var form = ShowForm();
            Drop(form, "txtFolderA", a);
            Drop(form, "txtFolderB", b);
            CompareAndWait(form);
            return form;
        }

        /// <summary>
        /// Progress comes from a worker thread, so the list is read only after the status label
        /// begins with "比較完了".
        /// </summary>
        private static ListView CompareAndWait(Form1 form)
        {
            Get<Button>(form, "btnCompare").PerformClick();
            PumpUntil(() => Get<Label>(form, "lblStatus").Text.StartsWith("比較完了"));
            return Get<ListView>(form, "listView");
        }

        /// <summary>
        /// Folder A holds a picture and its copy, folder B another copy.
        /// </summary>
        private (string a, string b) MakeFolders()
        {
            string a = _temp.Folder("A"), b = _temp.Folder("B");
            using (var shapes = TestFiles.Shapes()) shapes.Save(Path.Combine(a, "pic.png"), ImageFormat.Png);
            File.Copy(Path.Combine(a, "pic.png"), Path.Combine(a, "copy.png"));
            File.Copy(Path.Combine(a, "pic.png"), Path.Combine(b, "pic.png"));
            return (a, b);
        }

        /// <summary>
        /// Settings are saved first, and the window must start from them. A threshold of 120 is
        /// expected to show as 100, and of the nine saved column widths only the first eight are
        /// applied.
        /// </summary>
        [Fact]
        public void StartsWithSavedSettingsAndSavesThemOnClose()
        {
            SettingsService.Save(new AppConfig
            {
                FolderA = "/data/a", FolderB = "/data/b", UsePixel = true, UseHash = false, UseFeature = true, Recursive = true,
                UsePdf = true, Threshold = 120, PdfStartPage = 2, PdfEndPage = 5, DeleteMode = 1, MovePath = "/data/moved",
                ColumnWidths = new[] { 41, 151, 131, 81, 152, 132, 82, 71, 99 }.ToList()
            });

            using var form = ShowForm();
            Assert.Equal("/data/a", Get<TextBox>(form, "txtFolderA").Text);
            Assert.Equal("/data/b", Get<TextBox>(form, "txtFolderB").Text);
            Assert.True(Get<CheckBox>(form, "chkPixel").Checked);
            Assert.False(Get<CheckBox>(form, "chkHash").Checked);
            Assert.True(Get<CheckBox>(form, "chkRecursive").Checked && Get<CheckBox>(form, "chkPdf").Checked);
            Assert.Equal(100, Get<NumericUpDown>(form, "numThreshold").Value);
            Assert.Equal(2, Get<NumericUpDown>(form, "numPdfStart").Value);
            Assert.Equal(5, Get<NumericUpDown>(form, "numPdfEnd").Value);
            Assert.True(Get<RadioButton>(form, "rbMoveToFolder").Checked && Get<TextBox>(form, "txtMovePath").Enabled);
            Assert.Equal("/data/moved", Get<TextBox>(form, "txtMovePath").Text);
            Assert.Equal(new[] { 41, 151, 131, 81, 152, 132, 82, 71 }, Get<ListView>(form, "listView").Columns.Cast<ColumnHeader>().Select(c => c.Width));

            // Closing must save the changed options. FolderB is expected to keep the real folder
            // although same-folder mode now shows placeholder text, and the recycle-bin choice
            // saves as DeleteMode 0.
            Get<CheckBox>(form, "chkSameFolder").Checked = true;
            Get<NumericUpDown>(form, "numThreshold").Value = 80;
            Get<RadioButton>(form, "rbRecycleBin").Checked = true;
            form.Close();

            var saved = SettingsService.Load()!;
            Assert.Equal("/data/b", saved.FolderB);
            Assert.True(saved.SameFolder);
            Assert.Equal(80, saved.Threshold);
            Assert.Equal(0, saved.DeleteMode);
            Assert.Equal(5, saved.PdfEndPage);
        }

        /// <summary>
        /// With no file, Load returns null and the window keeps a threshold of 90. A truncated XML
        /// file must give the same defaults, the recycle bin included, with no error.
        /// </summary>
        [Fact]
        public void AMissingOrBrokenSettingsFileLeavesTheDefaults()
        {
            Assert.Null(SettingsService.Load());
            using (var form = ShowForm()) Assert.Equal(90, Get<NumericUpDown>(form, "numThreshold").Value);

            string file = Path.Combine(_temp.Root, "config", "DoppelHunter", "settings.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<AppConfig><Threshold>");
            using (var form = ShowForm())
            {
                Assert.Equal(90, Get<NumericUpDown>(form, "numThreshold").Value);
                Assert.True(Get<RadioButton>(form, "rbRecycleBin").Checked);
            }
        }

        /// <summary>
        /// Dropping a file on box B instead of a folder is expected to leave the box empty. Both
        /// files in A equal B's copy byte for byte, so two rows at 100% are expected, copy.png
        /// first because items are sorted by path ignoring case.
        /// </summary>
        [Fact]
        public void DroppedFoldersAreComparedAndListedWithThumbnails()
        {
            var (a, b) = MakeFolders();
            using var form = ShowForm();
            Drop(form, "txtFolderA", a);
            Drop(form, "txtFolderB", Path.Combine(b, "pic.png"));
            Assert.Equal(a, Get<TextBox>(form, "txtFolderA").Text);
            Assert.Equal("", Get<TextBox>(form, "txtFolderB").Text);
            Drop(form, "txtFolderB", b);

            var list = CompareAndWait(form);

            Assert.Equal(new[] { "copy.png", "pic.png" }, list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
            Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal("100%", i.SubItems[7].Text));
            // Thumbnails arrive after the list is filled, so the test waits until every row has an
            // image index before checking they are 24 pixels wide.
            PumpUntil(() => list.Items.Cast<ListViewItem>().All(i => i.ImageIndex >= 0));
            Assert.All(list.Items.Cast<ListViewItem>(), i => Assert.Equal(24, list.SmallImageList.Images[i.ImageIndex].Width));
        }

        /// <summary>
        /// Checking same-folder mode puts a placeholder in box B, and the one pair found then has
        /// both files in A. Unchecking brings back the dropped folder B.
        /// </summary>
        [Fact]
        public void SameFolderModeComparesFolderAAlone()
        {
            var (a, b) = MakeFolders();
            using var form = ShowForm();
            Drop(form, "txtFolderA", a);
            Drop(form, "txtFolderB", b);
            var sameFolder = Get<CheckBox>(form, "chkSameFolder");

            sameFolder.Checked = true;
            Assert.Equal("(同一フォルダ内モード)", Get<TextBox>(form, "txtFolderB").Text);
            var list = CompareAndWait(form);
            var pair = (ImagePair)list.Items.Cast<ListViewItem>().Single().Tag;
            Assert.Equal(a, Path.GetDirectoryName(pair.FileB));

            sameFolder.Checked = false;
            Assert.Equal(b, Get<TextBox>(form, "txtFolderB").Text);
        }

        [Fact]
        public void ASelectedPairIsPreviewedAndSelectAllSelectsEveryRow()
        {
            var (a, b) = MakeFolders();
            using var form = ShowAndCompare(a, b);
            var list = Get<ListView>(form, "listView");

            // Row 1 is A's pic.png against B's pic.png. Selecting it loads both previews and shows
            // the 400 × 300 size of the test picture.
            list.Items[1].Selected = true;
            Application.DoEvents();
            Assert.NotNull(Get<PictureBox>(form, "picA").Image);
            Assert.NotNull(Get<PictureBox>(form, "picB").Image);
            Assert.Equal(Path.Combine(a, "pic.png"), Get<Label>(form, "lblFileA").Text);
            Assert.Equal("解像度: 400 × 300", Get<Label>(form, "lblResB").Text);

            // Deselecting every row is expected to clear the preview.
            Get<Button>(form, "btnSelectAll").PerformClick();
            Assert.Equal(2, list.SelectedItems.Count);
            Get<Button>(form, "btnDeselectAll").PerformClick();
            Assert.Empty(list.SelectedItems);
            Assert.Null(Get<PictureBox>(form, "picA").Image);
        }

        /// <summary>
        /// A fake explorer.exe shell script placed first on PATH writes its arguments to a log, so
        /// the test can check what the window starts. PATH is restored in finally.
        /// </summary>
        [Fact]
        public void OpenLocationStartsExplorerWithTheSelectedFile()
        {
            var (a, b) = MakeFolders();
            string bin = _temp.Folder("bin"), log = Path.Combine(_temp.Root, "explorer.log");
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$@\" > '{log}'\n");
            Process.Start("chmod", $"+x \"{Path.Combine(bin, "explorer.exe")}\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            try
            {
                using var form = ShowAndCompare(a, b);
                Get<ListView>(form, "listView").Items[0].Selected = true;

                // Row 0 pairs A's copy.png with B's pic.png, and the argument false is expected to
                // open the B side with "/select," and its full path.
                Call(form, "OpenFileLocation", false);

                PumpUntil(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
                Assert.Equal($"/select,{Path.Combine(b, "pic.png")}", File.ReadAllText(log).Trim());
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
