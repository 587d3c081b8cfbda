/*
 * Runs a borderless updater window that, on load, either writes a SHA-256 manifest of every file
 * under the startup folder (with the -hash argument) or downloads the server's manifest, replaces
 * its own executable if its hash differs, and fetches each file whose local hash differs. Work
 * runs on BackgroundWorker threads and reaches the controls by posting through _uiContext. Each
 * manifest entry adds one to _finishedFiles, and when the total is reached Complete enables a
 * flashing start button that launches the game once the launcher exits. Failures are appended to
 * launcher.log, and most of them end the application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Drawing;
using Newtonsoft.Json;
using SPGameLauncher.Properties;

namespace SPGameLauncher
{
    public class Launcher : Form
    {
        /// <summary>
        /// Base address for the manifest and every file. A leading -url argument replaces it, and
        /// that argument is also how a self-updated launcher is restarted against the same server.
        /// </summary>
        public string UpdateServer = "https://updates.example/files";
        /// <summary>
        /// Full path of the running launcher executable, which UpdateSelf hashes, moves aside and
        /// rewrites.
        /// </summary>
        public static readonly string LauncherPath = Path.Combine(Application.StartupPath, LauncherName);
        /// <summary>
        /// Files are fetched from this base plus the manifest's relative path; the constructor sets
        /// it equal to UpdateServer.
        /// </summary>
        public string UpdateFileUrl;
        /// <summary>
        /// Where hash mode writes the manifest. It is deleted before the folder is scanned, so a
        /// stale copy is not listed in the new one.
        /// </summary>
        public string HashFilePath = Path.Combine(Application.StartupPath, HashFileName);
        public const string HashFileName = "hash.json";
        public string HashFileUrl;
        public const string SpGameName = "Survival_Project.exe";
        public const string LauncherName = "SPGameLauncher.exe";
        public const string AnnouncementName = "announcement.txt";
        public string AnnouncementUrl = "http://updates.example/spgame_data/announce.txt";
        public const string ConfigDir = "config";
        /// <summary>
        /// Counts manifest entries handled, whether already current or downloaded. Both the worker
        /// and the download callbacks increment it with Interlocked and compare it against
        /// _totalFiles for progress and completion.
        /// </summary>
        private int _finishedFiles = 0;
        /// <summary>
        /// Number of manifest entries once the launcher's own entry is removed; set once before the
        /// verify loop.
        /// </summary>
        private int _totalFiles = 0;
        /// <summary>
        /// Set only by a successful Complete; every start button handler returns early until then.
        /// </summary>
        private bool _allowStart = false;
        private string[] _args;
        /// <summary>
        /// The running launcher is renamed to this during self-update, and the leftover copy is
        /// deleted on the next run.
        /// </summary>
        public const string OldLauncher = "SPGameLauncher.old.exe";
        private BackgroundWorker _updateFileWorker;
        /// <summary>
        /// Captured in the constructor on the UI thread; background code posts every control change
        /// through it.
        /// </summary>
        private SynchronizationContext _uiContext;
        private List<DownloadFile> _downloadList = new List<DownloadFile>();
        /// <summary>
        /// True when the first argument is -hash, which makes Load build a manifest instead of
        /// updating.
        /// </summary>
        private bool _hashFile;
        /// <summary>
        /// Cursor offset inside the form at mouse-down, used to drag the borderless window.
        /// </summary>
        private Point _winPoint;
        /// <summary>
        /// Download callbacks set this on a transfer error or hash mismatch; Complete reads it to
        /// choose between enabling start and exiting.
        /// </summary>
        private bool _hasDownloadError;
        /// <summary>
        /// Stays 0 until Complete first runs, then becomes 1; it is swapped atomically so Complete
        /// acts once.
        /// </summary>
        private int _completed = 0;
        /// <summary>
        /// Flipped by each timer tick to switch between the normal and hover images.
        /// </summary>
        private bool _startButtonFlashing = false;

        private IContainer components;
        private Button StartButton;
        private ProgressBar CurrentProgressBar;
        private ProgressBar TotalProgressBar;
        private Label ProgressLabel;
        private Button CloseButton;
        private System.Windows.Forms.Timer StartButtonTimer;
        private RichTextBox Announcement;

        /// <summary>
        /// Each start button image property picks the localized bitmap when IsChinese is true.
        /// </summary>
        public Bitmap StartButtonUI
        {
            get { return IsChinese ? Resources.cn_start : Resources.start; }
        }

        public Bitmap StartButtonOverUI
        {
            get { return IsChinese ? Resources.cn_start_over : Resources.start_over; }
        }

        public Bitmap StartButtonDisabledUI
        {
            get { return IsChinese ? Resources.cn_start_disabled : Resources.start_disabled; }
        }

        public Bitmap StartButtonDownUI
        {
            get { return IsChinese ? Resources.cn_start_down : Resources.start_down; }
        }

        /// <summary>
        /// Only the first argument is examined: -hash enables manifest mode, -url followed by a
        /// value replaces UpdateServer, and -url alone keeps the default. For example, -url X
        /// yields HashFileUrl X/hash.json and file addresses X/&lt;relative path&gt;.
        /// </summary>
        public Launcher(string[] args)
        {
            InitializeComponent();
            // The Form base constructor has already run on this thread, so this is the WinForms
            // context that later posts marshal to.
            _uiContext = SynchronizationContext.Current;
            _updateFileWorker = new BackgroundWorker();
            _args = args;
            if (_args.Any())
            {
                if (_args[0] == "-hash")
                {
                    _hashFile = true;
                }
                else if (_args[0] == "-url" && _args.Length >= 2)
                {
                    UpdateServer = _args[1];
                }
            }

            HashFileUrl = $"{UpdateServer}/{HashFileName}";
            UpdateFileUrl = UpdateServer;
        }

        /// <summary>
        /// Hash mode skips both the announcement and the update. Otherwise the announcement
        /// download starts asynchronously and the update worker starts right after it, so both run
        /// together.
        /// </summary>
        private void Launcher_Load(object sender, EventArgs e)
        {
            if (_hashFile)
            {
                HashFiles();
                return;
            }
            GetAnnouncement();
            UpdateFiles();
        }

        /// <summary>
        /// Builds the manifest on a worker and exits the application when done or on failure, so
        /// hash mode never reaches the start button. ProgressChanged and RunWorkerCompleted run on
        /// the UI thread because the worker is started from Load, which lets them touch controls
        /// directly.
        /// </summary>
        private void HashFiles()
        {
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.ProgressChanged += (sender, args) =>
            {
                TotalProgressBar.Value = args.ProgressPercentage;
            };
            worker.RunWorkerCompleted += (sender, args) =>
            {
                if (args.Error != null)
                {
                    WriteToErrorLog($"Hash files failed: {args.Error}");
                    MessageBox.Show(IsChinese ? "哈希计算失败,请查看launcher.log获取详细信息" : "Hash failed, please read launcher.log to get more information");
                    Application.Exit();
                    return;
                }
                MessageBox.Show(IsChinese ? "哈希计算完成" : "Hash finished");
                Application.Exit();
            };
            worker.DoWork += (sender, args) =>
            {
                if (File.Exists(HashFilePath))
                {
                    File.Delete(HashFilePath);
                }
                // Paths come back relative to the startup folder, e.g. data\a.pak. A folder
                // holding the launcher executable therefore yields the entry that UpdateSelf looks
                // for.
                var files = GetFileSystemEntries(Application.StartupPath, null, true);
                var fileHashList = new List<HashFile>();
                var current = 0;
                _uiContext.Post(_ =>
                {
                    Announcement.Text = IsChinese ? $"总文件数: {files.Length}{Environment.NewLine}" : $"Total files: {files.Length}{Environment.NewLine}";
                }, null);
                foreach (var fileName in files)
                {
                    _uiContext.Post(_ =>
                    {
                        ProgressLabel.Text = IsChinese ? $"正在计算 {fileName}" : $"Hashing {fileName}";
                    }, null);
                    // GetLocalPath turns the relative name back into a full path and throws if it
                    // would leave the folder. In that case the worker fails and RunWorkerCompleted
                    // reports the error.
                    fileHashList.Add(new HashFile { File = fileName, Hash = GetHash(GetLocalPath(fileName)) });
                    current++;
                    // Float division keeps progress from staying at 0 until the end: 3 of 8 files
                    // gives (int)(0.375 * 100) = 37.
                    worker.ReportProgress((int)(current / (float)files.Length * 100));
                }

                // Written only after every file is hashed, so a failure leaves no manifest behind.
                var hashData = JsonConvert.SerializeObject(fileHashList, Formatting.Indented);
                File.WriteAllText(HashFilePath, hashData);
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Shows the cached copy from the config folder at once, then downloads the current text
        /// without blocking. The completion handler sets controls directly because WebClient raises
        /// it on the UI thread that started the download. It caches the new text, even an empty
        /// one, and whitespace-only text is displayed as a no-announcement message.
        /// </summary>
        private void GetAnnouncement()
        {
            // Created first so the later write of the cached copy has a folder to go into.
            Directory.CreateDirectory(Path.Combine(Application.StartupPath, ConfigDir));
            var localAnnouncementPath = Path.Combine(Application.StartupPath, ConfigDir, AnnouncementName);
            if (File.Exists(localAnnouncementPath))
            {
                var localAnnouncement = File.ReadAllText(localAnnouncementPath, Encoding.UTF8);
                _uiContext.Post(_ =>
                {
                    Announcement.Text = localAnnouncement;
                }, null);
            }

            _uiContext.Post(_ =>
            {
                ProgressLabel.Text = IsChinese ? "正在更新公告" : "Updating announcement";
            }, null);

            try
            {
                var webClient = new WebClient();
                webClient.DownloadStringCompleted += (sender, e) =>
                {
                    if (e.Error != null)
                    {
                        WriteToErrorLog($"Update announcement failed: {e.Error}");
                        // A failed download replaces any cached text already shown.
                        Announcement.Text = IsChinese ? "下载公告失败" : "Update announcement failed";
                        return;
                    }
                    File.WriteAllText(localAnnouncementPath, e.Result, Encoding.UTF8);
                    Announcement.Text = string.IsNullOrWhiteSpace(e.Result) ? IsChinese ? "没有公告" : "No announcement" : e.Result;
                    ProgressLabel.Text = IsChinese ? "公告更新成功" : "Announcement updated";
                };
                webClient.DownloadStringAsync(new Uri(AnnouncementUrl));
            }
            catch (Exception e)
            {
                // Catches errors thrown before the asynchronous download starts, such as a
                // malformed address; download failures arrive in the handler's e.Error instead.
                WriteToErrorLog($"Update announcement failed: {e}");
                _uiContext.Post(_ =>
                {
                    Announcement.Text = IsChinese ? "下载公告失败" : "Update announcement failed";
                }, null);
            }
        }

        /// <summary>
        /// Runs the whole update on _updateFileWorker: manifest download, self-update check,
        /// per-file verification and sequential downloads, then Complete. Any exception in these
        /// steps is logged and ends the application, including the InvalidOperationException raised
        /// when the manifest lists the launcher twice.
        /// </summary>
        private void UpdateFiles()
        {
            _uiContext.Post(_ =>
            {
                ProgressLabel.Text = IsChinese ? "正在更新" : "Updating";
            }, null);

            _updateFileWorker.DoWork += (o, args) =>
                {
                    try
                    {
                        string hashFileJson;
                        using (var webClient = new WebClient())
                        {
                            hashFileJson = webClient.DownloadString(new Uri(HashFileUrl));
                        }

                        // Hashes are compared as uppercase hex from ToHexString using ordinal
                        // string equality, so the manifest must use the same form that HashFiles
                        // writes.
                        var hashFiles = JsonConvert.DeserializeObject<List<HashFile>>(hashFileJson);

                        // False means UpdateSelf has already started exiting, either for a new
                        // launcher or after an error, so the loop must not run.
                        if (!UpdateSelf(hashFiles))
                        {
                            return;
                        }

                        var sha256 = SHA256.Create();
                        // Counted after UpdateSelf removed the launcher's entry, so 10 manifest
                        // entries give 9.
                        _totalFiles = hashFiles.Count;
                        foreach (HashFile hashFile in hashFiles)
                        {
                            // A missing local file keeps needUpdate true and is downloaded.
                            bool needUpdate = true;
                            var localPath = GetLocalPath(hashFile.File);
                            if (File.Exists(localPath))
                            {
                                _uiContext.Post(_ =>
                                {
                                    ProgressLabel.Text = IsChinese ? $"正在校验 {hashFile.File}" : $"Verifying {hashFile.File}";
                                }, null);

                                using (var stream = File.OpenRead(localPath))
                                {
                                    var hash = sha256.ComputeHash(stream);
                                    stream.Close();
                                    needUpdate = ToHexString(hash) != hashFile.Hash;
                                }
                            }

                            if (needUpdate)
                            {
                                // Blocking on the task makes downloads run one at a time on this
                                // worker thread. Download's own callback counts the file and may
                                // call Complete.
                                Download(new DownloadFile
                                {
                                    Url = $"{UpdateFileUrl}/{hashFile.File}",
                                    Path = localPath,
                                    Hash = hashFile.Hash
                                })
                                    .ConfigureAwait(false)
                                    .GetAwaiter()
                                    .GetResult();
                            }
                            else
                            {
                                // Files that are already current still count toward
                                // _finishedFiles, so the total can reach _totalFiles.
                                Interlocked.Add(ref _finishedFiles, 1);
                                _uiContext.Post(_ =>
                                {
                                    TotalProgressBar.Value = (int)((_finishedFiles / (float)_totalFiles) * 100);
                                }, null);
                            }
                        }

                        // Also reached when the manifest held only the launcher. If the last
                        // file's download callback already called Complete, this call returns at
                        // once.
                        Complete();
                    }
                    catch (Exception e)
                    {
                        WriteToErrorLog($"Update files failed: {e}");
                        MessageBox.Show(IsChinese ? "更新失败,请查看launcher.log获取详细信息" : "Update failed, please read launcher.log to get more information");
                        Application.Exit();
                    }
                };
            _updateFileWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns true only when the running launcher already matches its manifest hash; every
        /// false path has called Application.Exit. Once found, the launcher's entry is removed from
        /// the list, so the file loop never checks it.
        /// </summary>
        private bool UpdateSelf(List<HashFile> hashFiles)
        {
            // Removes the copy renamed aside by a previous self-update.
            if(File.Exists(Path.Combine(Application.StartupPath, OldLauncher)))
            {
                File.Delete(Path.Combine(Application.StartupPath, OldLauncher));
            }
            var updateSelf = hashFiles.SingleOrDefault(e => e.File == LauncherName);
            if (updateSelf == null)
            {
                WriteToErrorLog("SPGameLauncher.exe's hash data not found, please contact GM\n");
                MessageBox.Show(IsChinese ? "启动器更新失败,请查看launcher.log获取详细信息" : "Update launcher failed, please read launcher.log to get more information");
                Application.Exit();
                return false;
            }

            hashFiles.Remove(updateSelf);

            _uiContext.Post(_ =>
            {
                ProgressLabel.Text = IsChinese ? "正在更新启动器" : "Updating launcher";
            }, null);
            try
            {
                var launcherBytes = File.ReadAllBytes(LauncherPath);

                var sha256 = SHA256.Create();
                byte[] launcherHash = sha256.ComputeHash(launcherBytes);

                if (updateSelf.Hash != ToHexString(launcherHash))
                {
                    _uiContext.Post(_ =>
                    {
                        ProgressLabel.Text = IsChinese ? "正在下载启动器" : "Downloading launcher";
                    }, null);
                    // Moving the running executable aside frees LauncherPath for the new download
                    // while this process keeps running.
                    File.Move(LauncherPath, Path.Combine(Application.StartupPath, OldLauncher));
                    var webClient = new WebClient();
                    webClient.DownloadFile(new Uri($"{UpdateFileUrl}/{LauncherName}"), LauncherPath);
                    // The replacement is started on exit with -url so it keeps using the same
                    // server, and the caller sees false and stops.
                    Application.ApplicationExit += (asender, aargs) =>
                    {
                        Process.Start(LauncherPath, $"-url \"{UpdateServer}\"");
                    };
                    Application.Exit();
                    return false;
                }
            }
            catch (Exception e)
            {
                WriteToErrorLog($"Download launcher failed: {e}");
                MessageBox.Show(IsChinese ? "下载启动器失败" : "Download launcher failed", "Error");
                Application.Exit();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves a manifest path against the startup folder and rejects any result outside it.
        /// With base C:\Game\, data\a.pak gives C:\Game\data\a.pak, while ..\x.dll gives C:\x.dll
        /// and throws. Appending the separator first keeps a sibling folder such as C:\Game2 from
        /// passing the prefix test.
        /// </summary>
        private static string GetLocalPath(string relativePath)
        {
            var basePath = Path.GetFullPath(Application.StartupPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"File path is outside the launcher folder: {relativePath}");
            }
            return fullPath;
        }

        /// <summary>
        /// Produces the same uppercase hex SHA-256 format the manifest uses, so results compare
        /// directly with HashFile.Hash.
        /// </summary>
        private string GetHash(string path)
        {
            using (var fs = File.OpenRead(path))
            {
                var sha256 = SHA256.Create();
                var hash = sha256.ComputeHash(fs);
                fs.Close();
                return ToHexString(hash);
            }
        }

        /// <summary>
        /// Ignored until Complete allows starting. The game is started from an ApplicationExit
        /// handler, so it runs only once the launcher is shutting down.
        /// </summary>
        private void StartButton_Click(object sender, EventArgs e)
        {
            if (!_allowStart)
            {
                return;
            }

            if (!File.Exists($"{Application.StartupPath}/{SpGameName}"))
            {
                MessageBox.Show(IsChinese ? $"找不到{SpGameName},请重新运行启动器" : $"{SpGameName} not found, please restart SPGameLauncher");
                Application.Exit();
                return;
            }
            StartButtonTimer.Stop();
            Application.ApplicationExit += (o, args) => { Process.Start($"{Application.StartupPath}/{SpGameName}"); };
            Application.Exit();
        }

        private void StartButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (!_allowStart)
            {
                return;
            }
            StartButtonTimer.Stop();
            if (e.Button == MouseButtons.Left)
            {
                StartButton.BackgroundImage = StartButtonDownUI;
            }
        }

        /// <summary>
        /// Hovering or pressing stops the flashing so the hover or pressed image stays; leaving
        /// restarts it.
        /// </summary>
        private void StartButton_MouseEnter(object sender, EventArgs e)
        {
            if (!_allowStart)
            {
                return;
            }
            StartButtonTimer.Stop();
            StartButton.BackgroundImage = StartButtonOverUI;
        }

        private void StartButton_MouseLeave(object sender, EventArgs e)
        {
            if (!_allowStart)
            {
                return;
            }
            // Flashing resumes from the hover image and alternates on the following ticks.
            StartButtonTimer.Start();
            StartButton.BackgroundImage = StartButtonOverUI;
        }

        private void CloseButton_MouseEnter(object sender, EventArgs e)
        {
            CloseButton.Size = new Size(25, 25);
            CloseButton.Image = Resources.close_over;
            CloseButton.BackColor = Color.Transparent;
        }

        private void CloseButton_MouseLeave(object sender, EventArgs e)
        {
            CloseButton.Image = Resources.close;
        }

        private void CloseButton_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                CloseButton.Image = Resources.close_down;
            }
        }

        /// <summary>
        /// Keyboard activation delivers plain EventArgs and exits; mouse clicks exit only for the
        /// left button.
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            if (!(e is MouseEventArgs mouse) || mouse.Button == MouseButtons.Left)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Called from the update worker after the loop and from the download callback when the
        /// last file is counted. Interlocked.Exchange returns the previous value, so only the first
        /// caller sees 0 and continues. On success the timer is started through the UI context,
        /// because a Forms timer must be started on the UI thread to tick.
        /// </summary>
        private void Complete()
        {
            if (Interlocked.Exchange(ref _completed, 1) == 1)
            {
                return;
            }
            if (!_hasDownloadError)
            {
                _allowStart = true;
                _uiContext.Post(_ =>
                {
                    CurrentProgressBar.Value = 100;
                    StartButtonTimer.Start();
                    ProgressLabel.Text = IsChinese ? "更新完毕" : "Update completed";
                }, null);
                return;
            }
            MessageBox.Show(IsChinese ? "下载文件出错,请查看launcher.log获取详细信息" : "Error occur while downloading files, please read launcher.log to get more information");
            Application.Exit();
        }

        private void Launcher_MouseDown(object sender, MouseEventArgs e)
        {
            _winPoint.X = e.X;
            _winPoint.Y = e.Y;
        }

        /// <summary>
        /// Moves the form so the grabbed point stays under the cursor: grabbed at (40, 10) with the
        /// cursor at screen (500, 300), the form goes to (460, 290).
        /// </summary>
        private void Launcher_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Point newLocation = MousePosition;
                newLocation.Offset(-_winPoint.X, -_winPoint.Y);
                Location = newLocation;
            }
        }

        /// <summary>
        /// Lists files under dir as paths relative to the startup folder, made by removing the
        /// startup path text and any leading separators, so C:\Game\data\a.pak becomes data\a.pak.
        /// The regex filters file names only; directories are recursed into regardless of it and
        /// are never added themselves. Entries that fail are skipped unless throwEx is set, and
        /// recursive calls leave throwEx at its default.
        /// </summary>
        private static string[] GetFileSystemEntries(string dir, string regexPattern = null, bool recurse = false, bool throwEx = false)
        {
            Func<string, string> UrlConvertor = strUrl =>
            {
                return strUrl.Replace(Application.StartupPath, "").TrimStart('\\', '/');
            };
            List<string> result = new List<string>();
            try
            {
                foreach (string obj in Directory.GetFileSystemEntries(dir))
                {
                    try
                    {
                        if (regexPattern == null || Regex.IsMatch(Path.GetFileName(obj), regexPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline))
                        {
                            if (File.Exists(obj))
                            {
                                result.Add(UrlConvertor(obj));
                            }
                        }
                        if (recurse && (File.GetAttributes(obj) & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            result.AddRange(GetFileSystemEntries(obj, regexPattern, true));
                        }
                    }
                    catch
                    {
                        if (throwEx)
                        {
                            throw;
                        }
                    }
                }
            }
            catch
            {
                if (throwEx)
                {
                    throw;
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Each byte becomes two uppercase hex digits, so {0x0A, 0xFF} gives 0AFF and a 32-byte
        /// SHA-256 gives 64 characters.
        /// </summary>
        public string ToHexString(byte[] bytes)
        {
            var hash = new StringBuilder();
            foreach (var theByte in bytes)
            {
                hash.Append(theByte.ToString("X2"));
            }


            return hash.ToString().TrimEnd(' ');
        }

        /// <summary>
        /// Shared by all writers of launcher.log, which is appended from the UI thread, the update
        /// worker and download callbacks.
        /// </summary>
        static object logLock = new object();

        /// <summary>
        /// Downloads one file to its full local path, creating the directory first. On a transfer
        /// error or hash mismatch the completion handler logs it and sets _hasDownloadError rather
        /// than throwing. It counts the file as finished either way and calls Complete once the
        /// count reaches _totalFiles. Control changes go through _uiContext because these events do
        /// not arrive on the UI thread.
        /// </summary>
        private async Task Download(DownloadFile downloadFile)
        {
            WebClient webClient = new WebClient();
            var fileName = Path.GetFileName(downloadFile.Path);
            var directory = Path.GetDirectoryName(downloadFile.Path);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            webClient.DownloadProgressChanged += (sender, args) =>
            {
                _uiContext.Post(_ =>
                {
                    ProgressLabel.Text = IsChinese ? $"正在下载 {fileName}:{args.ProgressPercentage}% " : $"Downloading {fileName}:{args.ProgressPercentage}%";
                    CurrentProgressBar.Value = args.ProgressPercentage;
                }, null);
            };
            webClient.DownloadFileCompleted += (sender, args) =>
            {
                if (args.Error != null)
                {
                    WriteToErrorLog($"Download file failed: {downloadFile.Path}: {args.Error}");
                    _hasDownloadError = true;
                }
                else if (GetHash(downloadFile.Path) != downloadFile.Hash)
                {
                    WriteToErrorLog($"Download file hash is incorrect: {downloadFile.Path}");
                    _hasDownloadError = true;
                }
                Interlocked.Add(ref _finishedFiles, 1);
                _uiContext.Post(_ =>
                {
                    TotalProgressBar.Value = (int)((_finishedFiles / (float)_totalFiles) * 100);
                }, null);
                if (_finishedFiles == _totalFiles)
                {
                    Complete();
                }
            };
            // downloadFile.Path is already absolute, so Path.Combine returns it unchanged and the
            // file lands at the path GetLocalPath produced.
            await webClient.DownloadFileTaskAsync(new Uri(downloadFile.Url), Path.Combine(directory, downloadFile.Path));
        }

        /// <summary>
        /// With the 200 ms interval set in InitializeComponent, the image alternates every tick,
        /// giving one full flash per 400 ms.
        /// </summary>
        private void StartButtonTimer_Tick(object sender, EventArgs e)
        {
            if (_startButtonFlashing)
            {
                _startButtonFlashing = false;
                StartButton.BackgroundImage = StartButtonOverUI;
                return;
            }
            _startButtonFlashing = true;
            StartButton.BackgroundImage = StartButtonUI;
        }

        /// <summary>
        /// The clicked link text is handed to the shell, which opens it with the default handler.
        /// </summary>
        private void Announcement_LinkClick(object sender, LinkClickedEventArgs e)
        {
            Process.Start(e.LinkText);
        }

        /// <summary>
        /// Appends a line stamped with local time to launcher.log beside the executable. The lock
        /// stops concurrent writers from opening the file at the same time.
        /// </summary>
        private void WriteToErrorLog(string content)
        {
            lock (logLock)
            {
                StreamWriter sw = new StreamWriter($"{Application.StartupPath}/launcher.log", true);
                sw.WriteLine($"[{DateTimeOffset.Now.LocalDateTime:yyyy-MM-dd HH:mm:ss.fff}] {content}{Environment.NewLine}");
                sw.Close();
            }
        }

        /// <summary>
        /// Decided once per process from the first caller's thread culture and cached in the static
        /// field: zh-CN or zh-TW give true, en-US gives false.
        /// </summary>
        private bool IsChinese
        {
            get
            {
                return (bool)(_isChinese ?? (_isChinese = Thread.CurrentThread.CurrentCulture.Name.StartsWith("zh")));
            }
        }

        private static bool? _isChinese;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the borderless window. Fuchsia is both the background and the transparency key,
        /// so those pixels show through. The start button begins with its disabled image until
        /// Complete starts the flashing timer. The timer is registered with components so Dispose
        /// releases it, and Load is wired to Launcher_Load to begin the work.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(Launcher));
            StartButton = new Button();
            CloseButton = new Button();
            CurrentProgressBar = new ProgressBar();
            TotalProgressBar = new ProgressBar();
            ProgressLabel = new Label();
            StartButtonTimer = new System.Windows.Forms.Timer(components);
            Announcement = new RichTextBox();
            SuspendLayout();

            StartButton.BackColor = Color.Transparent;
            StartButton.BackgroundImage = StartButtonDisabledUI;
            StartButton.FlatAppearance.BorderColor = Color.FromArgb(0, 0, 0, 0);
            StartButton.FlatAppearance.BorderSize = 0;
            StartButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 0, 0, 0);
            StartButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 0, 0, 0);
            StartButton.FlatStyle = FlatStyle.Flat;
            StartButton.Font = new Font("微软雅黑", 12F, FontStyle.Bold, GraphicsUnit.Point, 134);
            StartButton.ForeColor = Color.Transparent;
            StartButton.Location = new Point(269, 7);
            StartButton.Name = "StartButton";
            StartButton.Size = new Size(84, 45);
            StartButton.TabIndex = 0;
            StartButton.UseVisualStyleBackColor = false;
            StartButton.Click += StartButton_Click;
            StartButton.MouseDown += StartButton_MouseDown;
            StartButton.MouseEnter += StartButton_MouseEnter;
            StartButton.MouseLeave += StartButton_MouseLeave;

            CloseButton.BackColor = Color.Transparent;
            CloseButton.BackgroundImageLayout = ImageLayout.Center;
            CloseButton.FlatAppearance.BorderColor = Color.FromArgb(0, 0, 0, 0);
            CloseButton.FlatAppearance.BorderSize = 0;
            CloseButton.FlatAppearance.MouseDownBackColor = Color.Transparent;
            CloseButton.FlatAppearance.MouseOverBackColor = Color.Transparent;
            CloseButton.FlatStyle = FlatStyle.Flat;
            CloseButton.Font = new Font("宋体", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 134);
            CloseButton.ForeColor = Color.Transparent;
            CloseButton.Image = Resources.close;
            CloseButton.Location = new Point(368, 6);
            CloseButton.Margin = new Padding(0);
            CloseButton.Name = "CloseButton";
            CloseButton.Size = new Size(25, 25);
            CloseButton.TabIndex = 1;
            CloseButton.TabStop = false;
            CloseButton.UseVisualStyleBackColor = false;
            CloseButton.Click += CloseButton_Click;
            CloseButton.MouseDown += CloseButton_MouseDown;
            CloseButton.MouseEnter += CloseButton_MouseEnter;
            CloseButton.MouseLeave += CloseButton_MouseLeave;

            CurrentProgressBar.BackColor = Color.FromArgb(241, 241, 241);
            CurrentProgressBar.ForeColor = Color.FromArgb(0, 222, 0);
            CurrentProgressBar.Location = new Point(95, 321);
            CurrentProgressBar.Name = "CurrentProgressBar";
            CurrentProgressBar.Size = new Size(293, 17);
            CurrentProgressBar.TabIndex = 2;

            TotalProgressBar.BackColor = Color.FromArgb(241, 241, 241);
            TotalProgressBar.Location = new Point(95, 342);
            TotalProgressBar.Name = "TotalProgressBar";
            TotalProgressBar.Size = new Size(293, 17);
            TotalProgressBar.TabIndex = 3;

            ProgressLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            ProgressLabel.BackColor = Color.Transparent;
            ProgressLabel.Cursor = Cursors.Default;
            ProgressLabel.FlatStyle = FlatStyle.Flat;
            ProgressLabel.Font = new Font("微软雅黑", 9F);
            ProgressLabel.ForeColor = Color.FromArgb(0, 232, 0);
            ProgressLabel.Location = new Point(10, 299);
            ProgressLabel.Margin = new Padding(0);
            ProgressLabel.Name = "ProgressLabel";
            ProgressLabel.Size = new Size(380, 18);
            ProgressLabel.TabIndex = 5;
            ProgressLabel.TextAlign = ContentAlignment.MiddleCenter;

            StartButtonTimer.Interval = 200;
            StartButtonTimer.Tick += StartButtonTimer_Tick;

            Announcement.BackColor = Color.FromArgb(0, 28, 51);
            Announcement.BorderStyle = BorderStyle.None;
            Announcement.Font = new Font("微软雅黑", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);
            Announcement.ForeColor = Color.White;
            Announcement.Location = new Point(8, 75);
            Announcement.Name = "Announcement";
            Announcement.ReadOnly = true;
            Announcement.ScrollBars = RichTextBoxScrollBars.Vertical;
            Announcement.Size = new Size(384, 200);
            Announcement.TabIndex = 6;
            Announcement.Text = "";
            Announcement.LinkClicked += Announcement_LinkClick;

            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.Fuchsia;
            BackgroundImage = Resources.background;
            ClientSize = new Size(399, 384);
            Controls.Add(Announcement);
            Controls.Add(CloseButton);
            Controls.Add(ProgressLabel);
            Controls.Add(TotalProgressBar);
            Controls.Add(CurrentProgressBar);
            Controls.Add(StartButton);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "Launcher";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "SPGameLauncher";
            TransparencyKey = Color.Fuchsia;
            Load += Launcher_Load;
            MouseDown += Launcher_MouseDown;
            MouseMove += Launcher_MouseMove;
            ResumeLayout(false);
        }
    }
}
