/*
 * UI tests that run the real MainForm end to end on PDFs built byte by byte in fresh temp folders.
 * Private controls are reached by field name through reflection, and files are queued by calling
 * the protected drag-drop handler directly. Batch then sets engine and quality, clicks Start and
 * pumps the message loop until Start is enabled again. Assertions read the list rows, the status
 * label, the progress bar, the files under Compressed_PDFs and the daily log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalsaNia.Tests
{
    // Drives the real MainForm through its own events and buttons, on PDFs written here.
    public class FormTests
    {
        /// <summary>
        /// Indexes into cmbEngine's item list, so their order must match the order of the engine
        /// combo's items.
        /// </summary>
        const int Auto = 0, Ghostscript = 1, Qpdf = 2, Acrobat = 3;

        /// <summary>
        /// GetField returns null for an unknown name, so a renamed control surfaces here as a
        /// NullReferenceException rather than as a failed assertion.
        /// </summary>
        static T Get<T>(MainForm form, string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// In the tests below, column 1 holds the engine that handled the row and column 2 holds
        /// its status text.
        /// </summary>
        static string Row(MainForm form, int row, int column) => Get<ListView>(form, "lstFiles").Items[row].SubItems[column].Text;

        static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every call yields a new,
            // empty folder and tests never see each other's outputs.
            string folder = Path.Combine(Path.GetTempPath(), "CalsaNiaTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A one-page PDF (72 pt square) drawing a 600 x 600 uncompressed RGB gradient (600 DPI), or only a line of text.
        static string WritePdf(string path, bool image = true)
        {
            // The text variant still writes a 1 x 1 image, because the page resources always point
            // at object 4 and object numbers come from list positions.
            int size = image ? 600 : 1;
            var pixels = new byte[size * size * 3];
            // Byte i belongs to pixel i / 3; red is that pixel's column, green its row and blue a
            // fixed 128. For i = 1803 (pixel 601), red is 601 % 600 = 1; for i = 1804, green is
            // 601 / 600 = 1. The byte cast wraps, so column 300 gives 44. About 1 MB of raw
            // samples leaves plenty for a compressor to remove.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)(i % 3 == 0 ? i / 3 % size : i % 3 == 1 ? i / 3 / size : 128);
            // The cm matrix scales the unit image square to the whole 72 pt page, so 600 pixels
            // across one inch give 600 DPI.
            string content = image ? "q 72 0 0 72 0 0 cm /Im0 Do Q" : "BT /F1 12 Tf 10 30 Td (CalsaNia) Tj ET";
            // Position in this list is the object number minus one, matching the references: 2 0 R
            // is the page tree, 4 the image, 5 the contents and 6 the font.
            var objects = new List<byte[]>
            {
                Ascii("<< /Type /Catalog /Pages 2 0 R >>"),
                Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
                Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 72 72] /Resources << /XObject << /Im0 4 0 R >> /Font << /F1 6 0 R >> >> /Contents 5 0 R >>"),
                Stream($"/Type /XObject /Subtype /Image /Width {size} /Height {size} /ColorSpace /DeviceRGB /BitsPerComponent 8 ", pixels),
                Stream("", Ascii(content)),
                Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>")
            };
            return WritePdf(path, objects);
        }

        /// <summary>
        /// Builds the file in memory, recording each object's byte offset before its header, then
        /// writes a classic cross-reference table and trailer.
        /// </summary>
        static string WritePdf(string path, List<byte[]> objects)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = new MemoryStream())
            {
                var offsets = new List<long>();
                // 9 is the byte length of the header line.
                file.Write(Ascii("%PDF-1.4\n"), 0, 9);
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(file.Position);
                    // Objects are numbered from 1 because entry 0 of the cross-reference table is
                    // reserved.
                    byte[] obj = Ascii($"{i + 1} 0 obj\n").Concat(objects[i]).Concat(Ascii("\nendobj\n")).ToArray();
                    file.Write(obj, 0, obj.Length);
                }
                // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit
                // generation, a space, n or f, a space and a newline. Entry 0 is the free head
                // with generation 65535.
                string xref = $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n" + string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n"));
                // The trailer is not written yet, so the current position is where the xref
                // keyword starts, which is the value startxref must hold.
                byte[] tail = Ascii(xref + $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{file.Position}\n%%EOF\n");
                file.Write(tail, 0, tail.Length);
                File.WriteAllBytes(path, file.ToArray());
            }
            return path;
        }

        static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

        /// <summary>
        /// /Length counts only the data; the newline before endstream is not part of the stream.
        /// </summary>
        static byte[] Stream(string dictionary, byte[] data) =>
            Ascii($"<< {dictionary}/Length {data.Length} >>\nstream\n").Concat(data).Concat(Ascii("\nendstream")).ToArray();

        /// <summary>
        /// Calls the protected Control.OnDragDrop so the form's DragDrop handlers run with a
        /// FileDrop payload, without a real mouse drag.
        /// </summary>
        static void Drop(MainForm form, params string[] paths) =>
            typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });

        // Queues the files, picks engine and quality, clicks Start and pumps messages until the batch is done.
        static MainForm Batch(int engine, int quality, params string[] files)
        {
            var form = new MainForm();
            form.Show();
            Drop(form, files);
            // The engine is set before the quality because choosing an engine refills the quality
            // list, which would discard an earlier quality choice.
            Get<ComboBox>(form, "cmbEngine").SelectedIndex = engine;
            Get<ComboBox>(form, "cmbQuality").SelectedIndex = quality;
            Button start = Get<Button>(form, "btnStart");
            start.PerformClick();
            // Waits while Start stays disabled, for at most two minutes; DoEvents lets progress
            // and completion updates posted to the UI thread run. If Start is already enabled
            // after the click, the loop ends at once.
            for (DateTime end = DateTime.Now.AddMinutes(2); !start.Enabled && DateTime.Now < end; Thread.Sleep(10))
            {
                Application.DoEvents();
            }
            return form;
        }

        /// <summary>
        /// The output folder defaults to Compressed_PDFs beside the first dropped item, so every
        /// expected output is resolved from an input's folder.
        /// </summary>
        static string Output(string input, string name) => Path.Combine(Path.GetDirectoryName(input), "Compressed_PDFs", name);

        [Fact]
        public void StartReportsBothEngines()
        {
            using (var form = new MainForm())
            {
                Assert.StartsWith("已就绪引擎: [ Ghostscript | qpdf ]", Get<Label>(form, "lblStatus").Text);
            }
            // Without a Tools folder, the tools extracted to the temp folder at startup are used.
            string tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools"), extracted = Path.Combine(Path.GetTempPath(), "CalsaNia_Tools");
            // Tools is renamed rather than deleted so the finally block can restore it even when
            // an assertion fails; other tests need it in place.
            Directory.Move(tools, tools + ".off");
            try
            {
                Directory.CreateDirectory(extracted);
                // The temp tool folder is filled before the form is built, because the engine
                // check runs in the constructor.
                foreach (string tool in Directory.GetFiles(tools + ".off")) File.Copy(tool, Path.Combine(extracted, Path.GetFileName(tool)), true);
                using (var form = new MainForm())
                {
                    Assert.StartsWith("已就绪引擎: [ Ghostscript | qpdf ]", Get<Label>(form, "lblStatus").Text);
                }
            }
            finally { Directory.Move(tools + ".off", tools); }
        }

        [Fact]
        public void DropQueuesEachPdfOnceAndSetsOutputFolder_ClearEmptiesIt()
        {
            // The upper-case C.PDF in its own folder is dropped first, so its folder decides the
            // output path and the extension check is shown to ignore case.
            string folder = NewFolder(), single = WritePdf(Path.Combine(NewFolder(), "C.PDF"));
            string a = WritePdf(Path.Combine(folder, "a.pdf"));
            WritePdf(Path.Combine(folder, "sub", "b.pdf"));
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a pdf");
            using (var form = new MainForm())
            {
                // The folder is scanned into subfolders, so sub/b.pdf is queued, notes.txt is
                // skipped, and dropping a.pdf a second time must not add a second row.
                Drop(form, single, folder);
                Drop(form, a);
                form.Show();
                // Both sides are sorted because only membership is checked, not queue order.
                var queued = Get<ListView>(form, "lstFiles").Items.Cast<ListViewItem>().Select(item => item.Text).OrderBy(p => p);
                Assert.Equal(new[] { single, a, Path.Combine(folder, "sub", "b.pdf") }.OrderBy(p => p), queued);
                Assert.Equal(Path.Combine(Path.GetDirectoryName(single), "Compressed_PDFs"), Get<TextBox>(form, "txtOutputPath").Text);

                Get<Button>(form, "btnClearList").PerformClick();
                Assert.Empty(Get<ListView>(form, "lstFiles").Items);
            }
        }

        [Fact]
        public void ChoosingAnEngineSwapsTheQualityList()
        {
            using (var form = new MainForm())
            {
                Get<ComboBox>(form, "cmbEngine").SelectedIndex = Qpdf;
                var qualities = Get<ComboBox>(form, "cmbQuality").Items.Cast<string>().ToList();
                Assert.Equal(3, qualities.Count);
                Assert.Contains("Level 9", qualities[0]);
                Assert.Contains("Level 3", qualities[2]);
            }
        }

        [Fact]
        public void GhostscriptBatchShrinksEachFileAndKeepsSameNamedFilesApart()
        {
            string folder = NewFolder();
            // The two inputs are byte-identical and share a name, so the second output must get
            // the _2 suffix instead of overwriting the first.
            string first = WritePdf(Path.Combine(folder, "a", "x.pdf")), second = WritePdf(Path.Combine(folder, "b", "x.pdf"));
            using (var form = Batch(Ghostscript, 0, first, second))
            {
                string[] outputs = { Output(first, "x_compressed.pdf"), Output(first, "x_compressed_2.pdf") };
                for (int i = 0; i < 2; i++)
                {
                    Assert.StartsWith("缩小 -", Row(form, i, 2));
                    // Both outputs are compared with the first input's size, which is valid
                    // because both inputs are the same bytes.
                    Assert.True(new FileInfo(outputs[i]).Length < new FileInfo(first).Length);
                }
                Assert.Equal("全部处理完成！成功处理: 2/2 个文件", Get<Label>(form, "lblStatus").Text);
                Assert.Equal(100, Get<ProgressBar>(form, "progressBar").Value);
            }
        }

        [Fact]
        public void GhostscriptPrepressKeepsMoreDetailThanEbook()
        {
            string input = WritePdf(Path.Combine(NewFolder(), "photo.pdf"));
            // Quality index 0 runs first and its size is read before the index 3 batch writes to
            // the same output path.
            using (Batch(Ghostscript, 0, input)) { }
            long ebook = new FileInfo(Output(input, "photo_compressed.pdf")).Length;
            using (var form = Batch(Ghostscript, 3, input))
            {
                Assert.StartsWith("缩小 -", Row(form, 0, 2));
                Assert.True(new FileInfo(Output(input, "photo_compressed.pdf")).Length > ebook);
            }
        }

        [Fact]
        public void QpdfBatchShrinksTheFile()
        {
            string input = WritePdf(Path.Combine(NewFolder(), "q.pdf"));
            using (var form = Batch(Qpdf, 0, input))
            {
                Assert.Equal("qpdf", Row(form, 0, 1));
                Assert.StartsWith("缩小 -", Row(form, 0, 2));
                Assert.True(new FileInfo(Output(input, "q_compressed.pdf")).Length < new FileInfo(input).Length);
                Assert.Equal("全部处理完成！成功处理: 1/1 个文件", Get<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void AutoTakesGhostscriptFirst()
        {
            using (var form = Batch(Auto, 0, WritePdf(Path.Combine(NewFolder(), "auto.pdf"))))
            {
                Assert.Equal("Ghostscript (强力)", Row(form, 0, 1));
            }
        }

        [Fact]
        public void OutputThatIsNotSmallerIsReplacedByTheOriginal()
        {
            // Text alone leaves nothing to shrink, so Ghostscript's output is not smaller and the
            // original is copied in its place byte for byte.
            string input = WritePdf(Path.Combine(NewFolder(), "text.pdf"), image: false);
            using (var form = Batch(Ghostscript, 0, input))
            {
                Assert.Equal("原文件已最优 (未变大)", Row(form, 0, 2));
                Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(Output(input, "text_compressed.pdf")));
            }
        }

        [Fact]
        public void DamagedPdfFails_ARepairableOneWithManyWarningsIsCompressed()
        {
            string input = Path.Combine(NewFolder(), "broken.pdf");
            // Only the header is valid; no objects or cross-reference table follow it.
            File.WriteAllText(input, "%PDF-1.4 this is no PDF");
            using (var form = Batch(Qpdf, 0, input))
            {
                Assert.Equal("压缩失败", Row(form, 0, 2));
                Assert.Equal("全部处理完成！成功处理: 0/1 个文件", Get<Label>(form, "lblStatus").Text);
            }
            // 1000 content streams with a wrong /Length: qpdf recovers each and writes hundreds of KB of warnings.
            var objects = new List<byte[]> { Ascii("<< /Type /Catalog /Pages 2 0 R >>"), Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
                Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 72 72] /Contents [" + string.Concat(Enumerable.Range(4, 1000).Select(n => $"{n} 0 R ")) + "] >>") };
            // The same array is reused for objects 4 to 1003; each declares /Length 1 but holds a
            // 15-byte path stream.
            objects.AddRange(Enumerable.Repeat(Ascii("<< /Length 1 >>\nstream\n0 0 m 72 72 l S\nendstream"), 1000));
            using (var form = Batch(Qpdf, 0, WritePdf(Path.Combine(NewFolder(), "warnings.pdf"), objects)))
            {
                Assert.Equal("全部处理完成！成功处理: 1/1 个文件", Get<Label>(form, "lblStatus").Text);
            }
        }

        [Fact]
        public void AcrobatBatchFailsAndIsLogged()
        {
            string input = WritePdf(Path.Combine(NewFolder(), "acro.pdf"));
            using (var form = Batch(Acrobat, 0, input))
            {
                Assert.Equal("压缩失败", Row(form, 0, 2));
            }
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", $"Compress_{DateTime.Now:yyyyMMdd}.log"));
            // Starting from this input's own entry keeps older entries in the day's log from
            // matching. If that entry is missing, IndexOf returns -1 and Substring throws, which
            // fails the test.
            string entry = log.Substring(log.IndexOf("[INFO] [AcrobatPro] 开始通过 Acrobat COM 处理文件: " + input));
            Assert.Contains("[ERROR] [AcrobatPro]", entry);
            Assert.Contains("[Exception]: System.NotImplementedException", entry);
        }

        [Fact]
        public void StartWithAnEmptyOutputBoxDoesNothing()
        {
            using (var form = new MainForm())
            {
                Drop(form, WritePdf(Path.Combine(NewFolder(), "wait.pdf")));
                // Dropping a file filled in the output box, so it is cleared afterwards; with it
                // empty, Start leaves the row waiting.
                Get<TextBox>(form, "txtOutputPath").Text = "";
                form.Show();
                Get<Button>(form, "btnStart").PerformClick();
                Application.DoEvents();
                Assert.Equal("等待处理", Row(form, 0, 2));
            }
        }

        [Fact]
        public void OpenCreatesAMissingOutputFolder()
        {
            string folder = Path.Combine(NewFolder(), "not", "yet");
            using (var form = new MainForm())
            {
                form.Show();
                Get<TextBox>(form, "txtOutputPath").Text = folder;
                // The folder must exist once the click returns, even when the shell hand-off then
                // throws.
                try { Get<Button>(form, "btnOpenOutputFolder").PerformClick(); }
                catch (Win32Exception) { } // Mono on Linux refuses the shell hand-off
                Assert.True(Directory.Exists(folder));
            }
        }
    }
}
