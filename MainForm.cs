/*
 * Compresses batches of dropped PDF files and writes each result into one output folder, using
 * Ghostscript or qpdf as child processes or Acrobat through COM. At startup the constructor
 * unpacks tools embedded in the assembly to a temp folder, then locates each executable and probes
 * for Acrobat; a path stays empty when its tool is not found. Dropped files go into a pending list
 * kept in step with the list view rows. The Start button walks that list, compresses each file on
 * a worker thread through DispatchCompression, and writes the outcome back into the matching row.
 * The compress methods match the quality labels offered for each engine by substring, so a label
 * and its test must change together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;

namespace CalsaNia
{
    public class MainForm : Form
    {
        // 控件定义
        private ListView lstFiles = null!;
        private TextBox txtOutputPath = null!;
        private Button btnBrowseOutput = null!;
        private Button btnOpenOutputFolder = null!;
        private Button btnClearList = null!;
        private ComboBox cmbEngine = null!;
        private ComboBox cmbQuality = null!;
        private ProgressBar progressBar = null!;
        private Label lblStatus = null!;
        private Button btnStart = null!;
        private LinkLabel lblCopyright = null!;

        // 内部状态
        private bool isAcrobatAvailable = false;
        /// <summary>
        /// Holds input paths in the same order as the rows of lstFiles. BtnStart_Click uses one
        /// index i for both, so every add or clear must touch both collections together, as
        /// AddPdfToList and the clear button do.
        /// </summary>
        private readonly List<string> pendingPdfFiles = new List<string>();
        /// <summary>
        /// An empty path means the tool was not found. CompressWithQpdf, CompressWithGhostscript
        /// and the Auto branch of DispatchCompression all test for it before running anything.
        /// </summary>
        private string qpdfExePath = string.Empty;
        private string gsExePath = string.Empty;
        /// <summary>
        /// Set by ExtractEmbeddedTools, then read by FindToolExecutable during the engine check and
        /// by CleanupTempTools when the form closes.
        /// </summary>
        private string tempToolsDir = string.Empty;

        public MainForm()
        {
            // The order matters. Controls must exist before UpdateQualityOptions and
            // CheckEnginesAvailability write to them, and extraction must finish before the engine
            // check so FindToolExecutable can search the temp folder.
            InitializeComponent();
            ExtractEmbeddedTools(); // 从内嵌资源提取工具
            CheckEnginesAvailability();
            UpdateQualityOptions();

            // 关闭时清理临时文件
            this.FormClosing += (s, e) => CleanupTempTools();
        }

        /// <summary>
        /// 将程序集中内嵌的工具资源解压拷贝到系统临时目录。
        /// </summary>
        private void ExtractEmbeddedTools()
        {
            // Any exception ends the loop for all remaining resources and is discarded; the engine
            // check that follows then just finds fewer tools.
            try
            {
                // The folder name is fixed, so every run uses the same folder and reuses files
                // left there by an earlier run.
                tempToolsDir = Path.Combine(Path.GetTempPath(), "CalsaNia_Tools");
                if (!Directory.Exists(tempToolsDir))
                {
                    Directory.CreateDirectory(tempToolsDir);
                }

                Assembly asm = Assembly.GetExecutingAssembly();
                var resourceNames = asm.GetManifestResourceNames();

                // Every manifest resource whose name contains ".Tools." is written out; other
                // resources are ignored.
                foreach (var resName in resourceNames)
                {
                    // 资源通常以嵌入的路径命名，例如 CalsaNia.Tools.qpdf.qpdf.exe
                    if (resName.Contains(".Tools."))
                    {
                        // 提取文件名
                        int toolsIndex = resName.IndexOf(".Tools.");
                        // Seven is the length of ".Tools.", so the file name is everything after
                        // the first occurrence, e.g. "CalsaNia.Tools.qpdf.qpdf.exe" gives
                        // "qpdf.qpdf.exe".
                        string fileName = resName.Substring(toolsIndex + 7);
                        string targetPath = Path.Combine(tempToolsDir, fileName);

                        using (Stream? stream = asm.GetManifestResourceStream(resName))
                        {
                            if (stream != null)
                            {
                                // 如果文件不存在或大小不匹配，则覆盖写入
                                if (!File.Exists(targetPath) || new FileInfo(targetPath).Length != stream.Length)
                                {
                                    // FileMode.Create truncates an existing file, so a longer
                                    // stale copy leaves no trailing bytes behind the new content.
                                    using (FileStream fileStream = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
                                    {
                                        stream.CopyTo(fileStream);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
        }

        /// <summary>
        /// Runs from the FormClosing handler. If the recursive delete throws, for instance while a
        /// file is still in use, the error is discarded and the folder stays for the next run to
        /// reuse.
        /// </summary>
        private void CleanupTempTools()
        {
            try
            {
                if (Directory.Exists(tempToolsDir))
                {
                    Directory.Delete(tempToolsDir, true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds every control in code at fixed pixel positions on a fixed-size dialog. The form
        /// and the list view both accept drops and share the same two handlers. The clear button
        /// empties pendingPdfFiles and the list rows together, which keeps their indexes aligned.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Lumen PDF 智能压缩工具 v2.0 - 示例软件 (www.vendor.example)";
            this.Size = new Size(760, 590);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            this.AllowDrop = true;

            // 标题/说明
            Label lblTitle = new Label()
            {
                Text = "待压缩 PDF 列表 (拖拽文件或文件夹至此):",
                Location = new Point(25, 15),
                AutoSize = true
            };

            btnClearList = new Button()
            {
                Text = "清空列表",
                Location = new Point(640, 10),
                Size = new Size(85, 26)
            };
            btnClearList.Click += (s, e) =>
            {
                pendingPdfFiles.Clear();
                lstFiles.Items.Clear();
                UpdateStatus("已清空待处理列表。", Color.DimGray, 0);
            };

            // 文件列表
            lstFiles = new ListView()
            {
                Location = new Point(25, 40),
                Size = new Size(700, 180),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                AllowDrop = true
            };
            lstFiles.Columns.Add("文件名 / 原始路径", 380);
            lstFiles.Columns.Add("选用引擎", 130);
            lstFiles.Columns.Add("压缩结果 / 状态", 170);

            this.DragEnter += new DragEventHandler(MainForm_DragEnter);
            this.DragDrop += new DragEventHandler(MainForm_DragDrop);
            lstFiles.DragEnter += new DragEventHandler(MainForm_DragEnter);
            lstFiles.DragDrop += new DragEventHandler(MainForm_DragDrop);

            // 压缩引擎选项
            Label lblEngine = new Label()
            {
                Text = "压缩引擎:",
                Location = new Point(25, 238),
                AutoSize = true
            };

            cmbEngine = new ComboBox()
            {
                Location = new Point(95, 235),
                Size = new Size(180, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbEngine.Items.AddRange(new string[] { 
                "智能优先 (Auto)", 
                "Ghostscript (强力重采样)", 
                "qpdf (无损优化)", 
                "Acrobat Pro (COM)" 
            });
            cmbEngine.SelectedIndex = 0;
            cmbEngine.SelectedIndexChanged += (s, e) => UpdateQualityOptions();

            // 压缩级别
            Label lblQuality = new Label()
            {
                Text = "压缩级别 / 画质:",
                Location = new Point(300, 238),
                AutoSize = true
            };

            cmbQuality = new ComboBox()
            {
                Location = new Point(410, 235),
                Size = new Size(315, 25),
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            // 输出目录
            Label lblOutput = new Label()
            {
                Text = "输出目录:",
                Location = new Point(25, 280),
                AutoSize = true
            };

            txtOutputPath = new TextBox()
            {
                Location = new Point(95, 277),
                Size = new Size(470, 25)
            };

            btnBrowseOutput = new Button()
            {
                Text = "浏览...",
                Location = new Point(575, 276),
                Size = new Size(70, 27)
            };
            btnBrowseOutput.Click += new EventHandler(BtnBrowseOutput_Click);

            btnOpenOutputFolder = new Button()
            {
                Text = "打开",
                Location = new Point(655, 276),
                Size = new Size(70, 27)
            };
            btnOpenOutputFolder.Click += new EventHandler(BtnOpenOutputFolder_Click);

            // 进度
            progressBar = new ProgressBar()
            {
                Location = new Point(25, 320),
                Size = new Size(700, 22)
            };

            lblStatus = new Label()
            {
                Text = "正在检测本地引擎配置状态...",
                Location = new Point(25, 350),
                Size = new Size(700, 40),
                ForeColor = Color.DimGray
            };

            // 启动
            btnStart = new Button()
            {
                Text = "开始优化压缩",
                Location = new Point(270, 400),
                Size = new Size(220, 48),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold)
            };
            btnStart.Click += new EventHandler(BtnStart_Click);

            // 底部版权/链接
            lblCopyright = new LinkLabel()
            {
                Text = "© 示例软件 (www.vendor.example) - 官方网站",
                Location = new Point(25, 510),
                AutoSize = true,
                LinkColor = Color.DodgerBlue
            };
            lblCopyright.LinkClicked += (s, e) =>
            {
                Process.Start(new ProcessStartInfo { FileName = "https://www.vendor.example", UseShellExecute = true });
            };

            this.Controls.Add(lblTitle);
            this.Controls.Add(btnClearList);
            this.Controls.Add(lstFiles);
            this.Controls.Add(lblEngine);
            this.Controls.Add(cmbEngine);
            this.Controls.Add(lblQuality);
            this.Controls.Add(cmbQuality);
            this.Controls.Add(lblOutput);
            this.Controls.Add(txtOutputPath);
            this.Controls.Add(btnBrowseOutput);
            this.Controls.Add(btnOpenOutputFolder);
            this.Controls.Add(progressBar);
            this.Controls.Add(lblStatus);
            this.Controls.Add(btnStart);
            this.Controls.Add(lblCopyright);
        }

        private void CheckEnginesAvailability()
        {
            isAcrobatAvailable = CheckAcrobatProInstalled();
            qpdfExePath = FindToolExecutable("qpdf.exe");
            // Ghostscript is tried under three executable names in turn, gswin64c.exe, then
            // gswin64.exe, then gswin32c.exe, and the first one found is kept.
            gsExePath = FindToolExecutable("gswin64c.exe");
            if (string.IsNullOrEmpty(gsExePath))
            {
                gsExePath = FindToolExecutable("gswin64.exe");
            }
            if (string.IsNullOrEmpty(gsExePath))
            {
                gsExePath = FindToolExecutable("gswin32c.exe");
            }

            List<string> availableEngines = new List<string>();
            if (isAcrobatAvailable) availableEngines.Add("Acrobat Pro");
            if (!string.IsNullOrEmpty(gsExePath)) availableEngines.Add("Ghostscript");
            if (!string.IsNullOrEmpty(qpdfExePath)) availableEngines.Add("qpdf");

            // Found engines are listed in Acrobat, Ghostscript, qpdf order. The status turns red
            // only when none of the three was found.
            if (availableEngines.Count > 0)
            {
                lblStatus.Text = "已就绪引擎: [ " + string.Join(" | ", availableEngines) + " ]\n准备就绪，可开始压缩。";
                lblStatus.ForeColor = Color.DarkGreen;
            }
            else
            {
                // The warning names only the Tools folder, although FindToolExecutable also looks
                // in the temp folder and beside the program.
                lblStatus.Text = "警告：未检测到引擎！\n查找路径: " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools");
                lblStatus.ForeColor = Color.Red;
            }
        }

        private string FindToolExecutable(string exeName)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string toolsDir = Path.Combine(baseDir, "Tools");
                if (Directory.Exists(toolsDir))
                {
                    // This first step searches the Tools folder beside the program and all its
                    // subfolders. If there are several copies, the first path Directory.GetFiles
                    // returns is used.
                    string[] matches = Directory.GetFiles(toolsDir, exeName, SearchOption.AllDirectories);
                    if (matches.Length > 0)
                    {
                        return matches[0];
                    }
                }
                // The tools extracted from the program's resources at startup come next; their names
                // keep the resource's folder as a prefix, e.g. "qpdf.qpdf.exe".
                if (Directory.Exists(tempToolsDir))
                {
                    string[] extracted = Directory.GetFiles(tempToolsDir, "*" + exeName);
                    if (extracted.Length > 0) return extracted[0];
                }
                // When neither folder holds a match, a copy placed directly beside the program is
                // used instead.
                string localPath = Path.Combine(baseDir, exeName);
                if (File.Exists(localPath))
                {
                    return localPath;
                }
            }
            catch (Exception) { }
            // Any exception, such as an unreadable folder, is discarded and gives the same empty
            // result as a tool that was not found.
            return string.Empty;
        }

        private bool CheckAcrobatProInstalled()
        {
            try
            {
                Type? acroAppType = Type.GetTypeFromProgID("AcroExch.App");
                if (acroAppType != null)
                {
                    // Acrobat counts as present only if the AcroExch.App ProgID resolves and the
                    // Acrobat.exe App Paths key exists under HKLM. If either is missing, or any
                    // exception occurs, the result is false.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\Acrobat.exe"))
                    {
                        if (key != null) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private void UpdateQualityOptions()
        {
            cmbQuality.Items.Clear();
            // When nothing is selected, the Auto list is shown.
            string selectedEngine = cmbEngine.SelectedItem?.ToString() ?? "智能优先 (Auto)";
            // The compress methods match tags inside these labels: "/screen", "/printer" and
            // "/prepress" for Ghostscript, "Level 9" and "极速清扫" for qpdf. A label edited without
            // its tag quietly falls back to that engine's default.
            if (selectedEngine.Contains("Ghostscript"))
            {
                cmbQuality.Items.AddRange(new string[] {
                    "标准平稳推荐 (/ebook - 150 DPI)",
                    "极限压缩小体积 (/screen - 72 DPI)",
                    "高清打印保真 (/printer - 300 DPI)",
                    "极高画质 (/prepress - 300 DPI)"
                });
            }
            else if (selectedEngine.Contains("qpdf"))
            {
                cmbQuality.Items.AddRange(new string[] {
                    "最高压缩比 (Level 9 + 重新生成对象流)",
                    "平衡模式 (Level 6 + 重新生成对象流)",
                    "极速清扫 (Level 3 + 保持原流结构)"
                });
            }
            else if (selectedEngine.Contains("Acrobat"))
            {
                cmbQuality.Items.AddRange(new string[] {
                    "标准质量 (Standard)",
                    "高品质打印 (High Quality Print)",
                    "最小文件大小 (Smallest File Size)"
                });
            }
            else
            {
                // In Auto mode these labels reach both tools. CompressWithGhostscript maps "极限压缩"
                // to /screen and "高清画质" to /printer. qpdf finds neither of its tags here and uses
                // level 6.
                cmbQuality.Items.AddRange(new string[] {
                    "推荐强力平衡模式 (优先 GS /ebook)",
                    "极限压缩模式 (优先 GS /screen)",
                    "高清画质模式 (优先 GS /printer)"
                });
            }
            // Selecting the first entry makes sure SelectedItem is set before any batch reads it.
            if (cmbQuality.Items.Count > 0) cmbQuality.SelectedIndex = 0;
        }

        private void MainForm_DragEnter(object? sender, DragEventArgs e)
        {
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only file-drop data gets the Copy effect; other data leaves Effect unchanged, so
                // the drop is refused.
                e.Effect = DragDropEffects.Copy;
            }
        }

        private void MainForm_DragDrop(object? sender, DragEventArgs e)
        {
            if (e.Data == null) return;
            string[]? droppedPaths = (string[]?)e.Data.GetData(DataFormats.FileDrop);
            if (droppedPaths == null) return;

            foreach (string path in droppedPaths)
            {
                // A dropped file is taken only if it exists and ends with ".pdf" in any letter
                // case. A dropped folder adds every *.pdf under it, subfolders included.
                if (File.Exists(path) && path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    AddPdfToList(path);
                }
                else if (Directory.Exists(path))
                {
                    string[] pdfs = Directory.GetFiles(path, "*.pdf", SearchOption.AllDirectories);
                    foreach (var pdf in pdfs)
                    {
                        AddPdfToList(pdf);
                    }
                }
            }

            // 默认输出目录设为第一个文件所在目录下的 Compressed_PDFs
            if (pendingPdfFiles.Count > 0 && string.IsNullOrEmpty(txtOutputPath.Text.Trim()))
            {
                // The default is set only while the box is empty. It comes from the first path in
                // the pending list, which may be from an earlier drop: for D:\scans\a.pdf it
                // becomes D:\scans\Compressed_PDFs. GetDirectoryName returns null for a root path,
                // hence the fallback.
                txtOutputPath.Text = Path.Combine(Path.GetDirectoryName(pendingPdfFiles[0]) ?? "C:\\", "Compressed_PDFs");
            }
        }

        private void AddPdfToList(string pdfPath)
        {
            // Duplicates are found by the list's default string comparison, which is exact and
            // case-sensitive.
            if (!pendingPdfFiles.Contains(pdfPath))
            {
                pendingPdfFiles.Add(pdfPath);
                ListViewItem item = new ListViewItem(pdfPath);
                // New rows get placeholder texts in the engine and status columns; BtnStart_Click
                // later overwrites them through SubItems[1] and SubItems[2].
                item.SubItems.Add("待分配");
                item.SubItems.Add("等待处理");
                lstFiles.Items.Add(item);
            }
        }

        private void BtnBrowseOutput_Click(object? sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    txtOutputPath.Text = fbd.SelectedPath;
                }
            }
        }

        private void BtnOpenOutputFolder_Click(object? sender, EventArgs e)
        {
            string folder = txtOutputPath.Text.Trim();
            if (string.IsNullOrEmpty(folder)) return;
            // The folder is created if it is missing so the shell has something to open; an empty
            // box does nothing.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true, Verb = "open" });
        }

        /// <summary>
        /// Files are processed one at a time. Each compression runs on a thread-pool thread through
        /// Task.Run, and the await resumes on the UI thread, so the row updates after it need no
        /// Invoke. Controls stay disabled for the whole run and are re-enabled in finally, even
        /// when an exception stops the batch early.
        /// </summary>
        private async void BtnStart_Click(object? sender, EventArgs e)
        {
            if (pendingPdfFiles.Count == 0)
            {
                MessageBox.Show("请先拖入需要压缩的 PDF 文件！", "示例软件提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string outputFolder = txtOutputPath.Text.Trim();
            if (string.IsNullOrEmpty(outputFolder)) return;

            SetControlsEnable(false);

            try
            {
                if (!Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }

                int totalCount = pendingPdfFiles.Count;
                int successCount = 0;
                // The engine and quality texts are read once, before the loop; the worker only
                // ever sees these strings.
                string engineMode = cmbEngine.SelectedItem?.ToString() ?? "";
                string qualityOption = cmbQuality.SelectedItem?.ToString() ?? "";
                // Compares names without regard to case, matching how Windows treats file names.
                var usedOutputPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < totalCount; i++)
                {
                    string inputPath = pendingPdfFiles[i];
                    string fileName = Path.GetFileName(inputPath);
                    // Output names come from the file name; a name already taken in this batch
                    // (same name, other folder) gets a number, so no output overwrites another.
                    string outputPath = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(inputPath) + "_compressed.pdf");
                    // Add returns false when the name is already taken, which moves n on. Example:
                    // C:\a\x.pdf and C:\b\x.pdf give x_compressed.pdf and then x_compressed_2.pdf,
                    // and a third x.pdf gets _3.
                    for (int n = 2; !usedOutputPaths.Add(outputPath); n++)
                    {
                        outputPath = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(inputPath) + $"_compressed_{n}.pdf");
                    }

                    // Progress is the share of files finished before this one: file 2 of 4 shows 1
                    // / 4 * 100 = 25.
                    UpdateStatus($"正在压缩 ({i + 1}/{totalCount}): {fileName}", Color.DarkBlue, (int)((double)i / totalCount * 100));
                    lstFiles.Items[i].SubItems[2].Text = "压缩中...";

                    var (isSuccess, usedEngine) = await Task.Run(() =>
                    {
                        return DispatchCompression(inputPath, outputPath, engineMode, qualityOption);
                    });

                    // The engine column shows the label DispatchCompression returns, including its
                    // failure text.
                    lstFiles.Items[i].SubItems[1].Text = usedEngine;

                    if (isSuccess && File.Exists(outputPath))
                    {
                        FileInfo inputInfo = new FileInfo(inputPath);
                        FileInfo outputInfo = new FileInfo(outputPath);

                        // 健全性防护：如果体积变大了，直接复制原始文件，保证绝不“越压越大”
                        if (outputInfo.Length >= inputInfo.Length)
                        {
                            // This row still counts toward successCount, so the final total
                            // reports it as handled.
                            File.Copy(inputPath, outputPath, true);
                            lstFiles.Items[i].SubItems[2].Text = "原文件已最优 (未变大)";
                        }
                        else
                        {
                            // Example: 2,000,000 bytes in and 500,000 out gives (1 - 0.25) * 100 =
                            // 75.0, shown as "-75.0%" with 488.3 KB.
                            double ratio = (1.0 - (double)outputInfo.Length / inputInfo.Length) * 100.0;
                            lstFiles.Items[i].SubItems[2].Text = $"缩小 -{ratio:F1}% ({GetFileSizeString(outputInfo.Length)})";
                        }
                        successCount++;
                    }
                    else
                    {
                        lstFiles.Items[i].SubItems[2].Text = "压缩失败";
                    }
                }

                UpdateStatus($"全部处理完成！成功处理: {successCount}/{totalCount} 个文件", Color.Green, 100);
            }
            catch (Exception ex)
            {
                // An exception, for example while creating the output folder or copying a file,
                // ends the rest of the batch. Rows not yet reached keep their earlier status.
                UpdateStatus("异常错误: " + ex.Message, Color.Red, 0);
            }
            finally
            {
                SetControlsEnable(true);
            }
        }

        /// <summary>
        /// Runs on the worker thread. An explicit engine choice uses only that engine, with no
        /// fallback. Auto tries Ghostscript, then qpdf, then Acrobat, skipping any whose path is
        /// empty or whose flag is false, and moves on when a tool fails or leaves no output file.
        /// The second value is the text shown in the engine column.
        /// </summary>
        private (bool, string) DispatchCompression(string inputPath, string outputPath, string engineMode, string qualityOption)
        {
            if (engineMode.Contains("Ghostscript"))
            {
                return (CompressWithGhostscript(inputPath, outputPath, qualityOption), "Ghostscript");
            }
            else if (engineMode.Contains("qpdf"))
            {
                return (CompressWithQpdf(inputPath, outputPath, qualityOption), "qpdf");
            }
            else if (engineMode.Contains("Acrobat"))
            {
                // The Acrobat call receives only the two paths; the quality option is not passed
                // on.
                return (new PdfCompressService().CompressWithAcrobatPro(inputPath, outputPath), "Acrobat Pro");
            }
            else
            {
                if (!string.IsNullOrEmpty(gsExePath))
                {
                    bool success = CompressWithGhostscript(inputPath, outputPath, qualityOption);
                    if (success && File.Exists(outputPath)) return (true, "Ghostscript (强力)");
                }
                if (!string.IsNullOrEmpty(qpdfExePath))
                {
                    bool success = CompressWithQpdf(inputPath, outputPath, qualityOption);
                    if (success && File.Exists(outputPath)) return (true, "qpdf (无损)");
                }
                if (isAcrobatAvailable)
                {
                    bool success = new PdfCompressService().CompressWithAcrobatPro(inputPath, outputPath);
                    if (success) return (true, "Acrobat Pro");
                }
                return (false, "压缩失败");
            }
        }

        private bool CompressWithGhostscript(string inputPath, string outputPath, string qualityOption)
        {
            if (string.IsNullOrEmpty(gsExePath)) return false;

            string pdfSetting = "/ebook";
            int dpi = 150;

            // The second text in each test matches the Auto-mode quality labels, which carry no
            // "/screen" or "/printer" tag of their own; anything unmatched keeps the /ebook and
            // 150 DPI defaults.
            if (qualityOption.Contains("/screen") || qualityOption.Contains("极限压缩"))
            {
                pdfSetting = "/screen";
                dpi = 72;
            }
            else if (qualityOption.Contains("/printer") || qualityOption.Contains("高清画质"))
            {
                pdfSetting = "/printer";
                dpi = 300;
            }
            else if (qualityOption.Contains("/prepress"))
            {
                pdfSetting = "/prepress";
                dpi = 300;
            }

            // All three image kinds are downsampled to the same dpi, e.g. 72 for /screen. -dBATCH
            // and -dNOPAUSE make Ghostscript exit after this one file without prompting, and the
            // input path comes last, after the output option.
            List<string> args = new List<string>
            {
                "-sDEVICE=pdfwrite", "-dCompatibilityLevel=1.4", $"-dPDFSETTINGS={pdfSetting}",
                "-dDownsampleColorImages=true", $"-dColorImageResolution={dpi}",
                "-dDownsampleGrayImages=true", $"-dGrayImageResolution={dpi}",
                "-dDownsampleMonoImages=true", $"-dMonoImageResolution={dpi}",
                "-dAutoRotatePages=/None", "-dNOPAUSE", "-dQUIET", "-dBATCH",
                "-sOutputFile=" + outputPath, inputPath
            };

            return RunProcess(gsExePath, args);
        }

        private bool CompressWithQpdf(string inputPath, string outputPath, string qualityOption)
        {
            if (string.IsNullOrEmpty(qpdfExePath)) return false;

            List<string> args;
            // "Level 9" gives linearized output with regenerated object streams at level 9. "极速清扫"
            // keeps the existing object streams at level 3 without linearizing. Anything else,
            // including every Auto label, gets level 6 with regenerated streams.
            if (qualityOption.Contains("Level 9"))
            {
                args = new List<string> { "--linearize", "--object-streams=generate", "--compression-level=9", inputPath, outputPath };
            }
            else if (qualityOption.Contains("极速清扫"))
            {
                args = new List<string> { "--object-streams=preserve", "--compression-level=3", inputPath, outputPath };
            }
            else
            {
                args = new List<string> { "--linearize", "--object-streams=generate", "--compression-level=6", inputPath, outputPath };
            }

            return RunProcess(qpdfExePath, args);
        }

        private bool CompressWithAcrobatPro(string inputPath, string outputPath, string qualityOption)
        {
            try
            {
                Type? acroPDDocType = Type.GetTypeFromProgID("AcroExch.PDDoc");
                if (acroPDDocType == null) return false;

                dynamic pdDoc = Activator.CreateInstance(acroPDDocType)!;
                if (pdDoc != null && pdDoc.Open(inputPath))
                {
                    dynamic jsObject = pdDoc.GetJSObject();
                    File.Delete(outputPath);
                    try { jsObject.saveAs(outputPath, "com.adobe.acrobat.pdf"); }
                    finally { pdDoc.Close(); }
                    return File.Exists(outputPath);
                }
            }
            catch { }
            return false;
        }

        private bool RunProcess(string exePath, IEnumerable<string> arguments)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = exePath;
                // Each argument is wrapped in double quotes and joined with spaces, so a path with
                // spaces stays whole. For example, -sOutputFile=C:\out dir\x.pdf reaches the tool
                // as one argument.
                startInfo.Arguments = string.Join(" ", arguments.Select(argument => "\"" + argument + "\""));
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardError = true;

                using (Process? process = Process.Start(startInfo))
                {
                    if (process == null) return false;
                    // Standard error is drained first, so a tool with many warnings cannot block on
                    // a full pipe; the wait has no timeout, so a tool that never exits holds this
                    // worker thread and the batch.
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // Exit code 0 counts as success, and so does 3, which qpdf uses for a run that
                    // succeeded with warnings.
                    return process.ExitCode == 0 || process.ExitCode == 3;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Every button, box and the list view are switched together, so nothing that feeds the
        /// batch can be changed from these controls while it runs.
        /// </summary>
        private void SetControlsEnable(bool enable)
        {
            btnStart.Enabled = enable;
            btnBrowseOutput.Enabled = enable;
            btnOpenOutputFolder.Enabled = enable;
            btnClearList.Enabled = enable;
            txtOutputPath.Enabled = enable;
            cmbEngine.Enabled = enable;
            cmbQuality.Enabled = enable;
            lstFiles.Enabled = enable;
        }

        private void UpdateStatus(string message, Color color, int progress)
        {
            // When called off the UI thread, it re-runs itself synchronously on the UI thread.
            // Values outside 0 to 100 leave the bar unchanged, so only the text and colour change.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => UpdateStatus(message, color, progress)));
                return;
            }
            lblStatus.Text = message;
            lblStatus.ForeColor = color;
            if (progress >= 0 && progress <= 100)
            {
                progressBar.Value = progress;
            }
        }

        private string GetFileSizeString(long bytes)
        {
            // Units step by 1024: 1,536 bytes gives "1.5 KB" and 5,242,880 gives "5.0 MB".
            if (bytes < 1024) return bytes.ToString() + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1") + " KB";
            return (bytes / (1024.0 * 1024.0)).ToString("F1") + " MB";
        }
    }
}
