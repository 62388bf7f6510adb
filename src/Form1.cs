/*
 * Keeps a local application folder in step with a server. On form load it fetches a remote
 * launcher.xml with retries and compares its version with the local copy. If the server is newer,
 * it downloads the listed files one at a time into the startup folder. Downloads are chained: each
 * WebClient completion event disposes that client and calls DownloadNextFile, which dequeues the
 * next path, so the queue, the counters and the current client are state shared by one download at
 * a time. Only a fully successful run saves launcher.xml locally, so a partial update repeats on
 * the next start.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace launcher_updater
{
    public class Form1 : Form
    {
        /// <summary>
        /// A relative path, so it resolves against the process's current directory, while
        /// downloaded files are placed under Application.StartupPath.
        /// </summary>
        private const string LocalLauncherXmlPath = "launcher.xml";
        private const string ServerLauncherXmlUrl = "http://launcher.updates.example/launcher_data/launcher.xml";
        /// <summary>
        /// Base for file URLs; each relative entry from launcher.xml is appended directly, so this
        /// must end with a slash.
        /// </summary>
        private const string ServerFilesBaseUrl = "http://launcher.updates.example/launcher_data/";
        private const string LauncherExecutableName = "Velrovel.MTA Launcher.exe";

        /// <summary>
        /// The current client. The version check uses it first, then it is replaced for each file;
        /// the completion handler disposes it and sets it to null before the next file starts.
        /// </summary>
        private WebClient _webClient;
        private Queue<string> _filesToDownload;
        /// <summary>
        /// Number of files queued for this update; together with _completedFileCount it sizes the
        /// progress bar and decides whether launcher.xml may be saved.
        /// </summary>
        private int _totalFilesToDownload;
        /// <summary>
        /// Counts successful downloads only; failed or cancelled files are not counted.
        /// </summary>
        private int _completedFileCount;

        private System.ComponentModel.IContainer components = null;
        private ProgressBar progressBar1;

        /// <summary>
        /// The bar starts on a 0..100 scale; CheckForUpdates rescales it to 100 units per file once
        /// the file list is known.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            _filesToDownload = new Queue<string>();

            if (progressBar1 != null)
            {
                progressBar1.Minimum = 0;
                progressBar1.Maximum = 100;
                progressBar1.Value = 0;
            }
        }

        /// <summary>
        /// Load is wired in InitializeComponent, so the check begins as soon as the form is shown,
        /// and awaiting keeps the UI thread free meanwhile.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            await CheckForUpdates();
        }

        /// <summary>
        /// Picks one outcome: launch at once, start the download chain, or save the server XML
        /// directly when it lists no files. The local version is read first, so a broken local file
        /// is only logged and then treated as outdated.
        /// </summary>
        private async Task CheckForUpdates()
        {
            UpdateStatus("Проверка обновлений...");
            if (progressBar1 != null) progressBar1.Value = 0;
            Version localVersion = GetLocalVersion();
            Version serverVersion = null;
            XDocument serverXmlDoc = null;
            // Up to three attempts with 2 s pauses between them, so a failing server costs two
            // delays (4 s) plus request time before giving up.
            const int maxRetries = 3;
            const int retryDelayMs = 2000;
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    UpdateStatus($"Попытка {attempt}: загрузка launcher.xml с сервера...");
                    using (_webClient = new WebClient())
                    {
                        string serverXmlContent = await _webClient.DownloadStringTaskAsync(new Uri(ServerLauncherXmlUrl));
                        serverXmlDoc = XDocument.Parse(serverXmlContent);
                        // A missing or unparsable version element is thrown into the catch, so it
                        // is retried like a network failure.
                        if (Version.TryParse(serverXmlDoc.Root?.Element("version")?.Value, out Version parsedServerVersion))
                        {
                            serverVersion = parsedServerVersion;
                            UpdateStatus($"Версия на сервере: {serverVersion}");
                            break;
                        }
                        else
                        {
                            throw new Exception("Не удалось распознать версию в launcher.xml.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After the last attempt, the existing installation is launched unchanged.
                    if (attempt == maxRetries)
                    {
                        UpdateStatus($"Ошибка после {maxRetries} попыток: {ex.Message}");
                        MessageBox.Show("Не удалось подключиться к серверу и загрузить файл launcher.xml.\n\nПроверьте подключение к интернету, попробуйте:\n- Включить или выключить VPN\n- Отключить обход блокировок (например, для Discord)\n- Повторить попытку позже", "Ошибка подключения", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        TryStartLauncherAndExit(false);
                        return;
                    }
                    else
                    {
                        UpdateStatus($"Ошибка загрузки (попытка {attempt}): {ex.Message}");
                        await Task.Delay(retryDelayMs);
                    }
                }
            }
            UpdateStatus("Локальная версия: " + (localVersion?.ToString() ?? "Не найдена"));
            if (localVersion == null)
            {
                localVersion = new Version("0.0.0.0");
                UpdateStatus("Локальный launcher.xml поврежден или отсутствует. Требуется загрузка.");
            }
            if (serverVersion != null)
            {
                if (localVersion < serverVersion || !File.Exists(LocalLauncherXmlPath))
                {
                    UpdateStatus($"Найдена новая версия {serverVersion}. Начинается загрузка...");
                    // Each file element's text is a path relative to both the server base URL and
                    // the startup folder.
                    List<string> filesToDownloadList = serverXmlDoc.Root?.Element("files")?.Elements("file").Select(f => f.Value).ToList();
                    if (filesToDownloadList != null && filesToDownloadList.Any())
                    {
                        _filesToDownload = new Queue<string>(filesToDownloadList);
                        _totalFilesToDownload = _filesToDownload.Count;
                        _completedFileCount = 0;
                        if (progressBar1 != null)
                        {
                            // Each file owns 100 units of the bar, so three files give a maximum
                            // of 300.
                            progressBar1.Maximum = _totalFilesToDownload * 100;
                            progressBar1.Value = 0;
                        }
                        // Starts the chain; control returns here at once, and the rest runs from
                        // completion events.
                        DownloadNextFile();
                    }
                    else
                    {
                        UpdateStatus("Нет файлов для загрузки в launcher.xml сервера.");
                        // With nothing to download, the server XML itself is the whole update, so
                        // saving it records the new version.
                        if (serverXmlDoc != null)
                        {
                            try
                            {
                                serverXmlDoc.Save(LocalLauncherXmlPath);
                                UpdateStatus("Обновленный launcher.xml сохранен локально.");
                                TryStartLauncherAndExit(true);
                            }
                            catch (Exception ex)
                            {
                                UpdateStatus("Ошибка сохранения обновленного launcher.xml: " + ex.Message);
                                TryStartLauncherAndExit(false);
                            }
                        }
                        else
                        {
                            TryStartLauncherAndExit(false);
                        }
                        if (progressBar1 != null) progressBar1.Value = progressBar1.Maximum;
                    }
                }
                else
                {
                    UpdateStatus("У вас установлена последняя версия.");
                    if (progressBar1 != null) progressBar1.Value = progressBar1.Maximum;
                    TryStartLauncherAndExit(true);
                }
            }
            else
            {
                UpdateStatus("Не удалось получить версию с сервера. Обновление невозможно.");
                TryStartLauncherAndExit(false);
            }
        }

        private Version GetLocalVersion()
        {
            if (File.Exists(LocalLauncherXmlPath))
            {
                try
                {
                    XDocument localXmlDoc = XDocument.Load(LocalLauncherXmlPath);
                    if (Version.TryParse(localXmlDoc.Root?.Element("version")?.Value, out Version parsedLocalVersion))
                    {
                        return parsedLocalVersion;
                    }
                    else
                    {
                        UpdateStatus("Ошибка: не удалось распознать локальную версию в launcher.xml.");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    UpdateStatus("Ошибка чтения локального launcher.xml: " + ex.Message);
                    return null;
                }
            }
            return new Version("0.0.0.0");
        }

        /// <summary>
        /// Starts one queued file per call and is re-entered from the completion handler, so files
        /// are fetched strictly in list order. Once the queue is empty, it decides the final
        /// outcome from the counters.
        /// </summary>
        private void DownloadNextFile()
        {
            if (_filesToDownload.Any())
            {
                string fileToDownloadRelativePath = _filesToDownload.Dequeue();
                // Entries may use either separator: the URL gets forward slashes and the local
                // path gets the platform separator, e.g. data\img/a.png becomes data/img/a.png and
                // data\img\a.png on Windows.
                string urlRelativePath = fileToDownloadRelativePath.Replace("\\", "/");
                string localRelativePath = fileToDownloadRelativePath.Replace("/", Path.DirectorySeparatorChar.ToString());
                string serverFileUrl = ServerFilesBaseUrl + urlRelativePath;
                string localFilePath = Path.Combine(Application.StartupPath, localRelativePath);
                try
                {
                    // GetFullPath resolves .. segments, so an entry such as ..\x.dll that lands
                    // outside the startup folder is rejected before any directory is created.
                    if (!IsInsideFolder(localFilePath, Application.StartupPath))
                    {
                        throw new IOException($"Путь {localRelativePath} выходит за пределы папки приложения.");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(localFilePath));
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Ошибка создания директории для {localRelativePath}: {ex.Message}");
                    // Reported as an error through the normal completion path, so the file is not
                    // counted and the chain moves on to the next entry.
                    WebClient_DownloadFileCompleted(null, new AsyncCompletedEventArgs(ex, true, fileToDownloadRelativePath));
                    return;
                }
                // A fresh client per file; its handlers are detached and it is disposed in the
                // completion handler.
                _webClient = new WebClient();
                _webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                _webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                UpdateStatus($"Загрузка {Path.GetFileName(localFilePath)}...");
                try
                {
                    // UserState carries the relative path so the completion handler can name the
                    // file in its messages.
                    _webClient.DownloadFileAsync(new Uri(serverFileUrl), localFilePath, fileToDownloadRelativePath);
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Ошибка начала загрузки для {fileToDownloadRelativePath}: {ex.Message}");
                    MessageBox.Show($"Ошибка инициализации загрузки для {fileToDownloadRelativePath}: {ex.Message}", "Ошибка загрузки", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    WebClient_DownloadFileCompleted(null, new AsyncCompletedEventArgs(ex, true, fileToDownloadRelativePath));
                }
                return;
            }
            // Any failed file leaves the count short, so launcher.xml is left untouched; the old
            // version stays recorded and the next run downloads again.
            if (_completedFileCount < _totalFilesToDownload)
            {
                UpdateStatus($"Загружено файлов: {_completedFileCount} из {_totalFilesToDownload}. launcher.xml не обновлен, загрузка повторится при следующем запуске.");
                TryStartLauncherAndExit(false);
                return;
            }
            UpdateStatus("Все файлы успешно загружены!");
            if (progressBar1 != null) progressBar1.Value = progressBar1.Maximum;
            try
            {
                UpdateStatus("Сохранение обновленного launcher.xml...");
                // Fetches launcher.xml again synchronously instead of reusing the document parsed
                // in CheckForUpdates, and saves it only after all files succeeded.
                using (WebClient client = new WebClient())
                {
                    string serverXmlContent = client.DownloadString(ServerLauncherXmlUrl);
                    XDocument serverXmlDocToSave = XDocument.Parse(serverXmlContent);
                    serverXmlDocToSave.Save(LocalLauncherXmlPath);
                    UpdateStatus("Обновленный launcher.xml сохранен локально. Приложение обновлено.");
                    TryStartLauncherAndExit(true);
                }
            }
            catch (Exception ex)
            {
                UpdateStatus("Ошибка сохранения обновленного launcher.xml: " + ex.Message);
                TryStartLauncherAndExit(false);
            }
        }

        /// <summary>
        /// The trailing separator stops a sibling such as C:\app2 from matching the folder C:\app;
        /// case is ignored in the comparison.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            string folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(folderFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Overall position is completed files times 100 plus this file's percent: with one file
        /// done and the second at 40%, the bar shows 140 of 300. The clamp keeps Value within
        /// Maximum.
        /// </summary>
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (progressBar1 != null)
            {
                int currentFileProgress = e.ProgressPercentage;
                int overallProgress = (_completedFileCount * 100) + currentFileProgress;
                progressBar1.Value = Math.Min(overallProgress, progressBar1.Maximum);
            }
        }

        /// <summary>
        /// Handles both real completions and the ones built by DownloadNextFile, which pass a null
        /// sender. Error is checked before Cancelled, so those built events, made with an exception
        /// and cancelled=true, land in the error branch.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Releases the client that just finished, so the next file gets its own.
            if (_webClient != null)
            {
                _webClient.DownloadProgressChanged -= WebClient_DownloadProgressChanged;
                _webClient.DownloadFileCompleted -= WebClient_DownloadFileCompleted;
                _webClient.Dispose();
                _webClient = null;
            }
            string completedFileRelativePath = e.UserState?.ToString();
            if (e.Error != null)
            {
                UpdateStatus($"Ошибка загрузки {completedFileRelativePath ?? "файла"}: {e.Error.Message}");
                MessageBox.Show($"Ошибка загрузки {completedFileRelativePath ?? "файла"}: {e.Error.Message}", "Ошибка загрузки", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else if (e.Cancelled)
            {
                UpdateStatus($"Загрузка отменена для {completedFileRelativePath ?? "файла"}.");
            }
            else
            {
                UpdateStatus($"{Path.GetFileName(completedFileRelativePath ?? "Файл")} успешно загружен.");
                // Only this branch advances the count that gates saving launcher.xml.
                _completedFileCount++;
            }
            DownloadNextFile();
        }

        /// <summary>
        /// Starts the launcher from the startup folder if it exists, then exits either way;
        /// updateSuccess only decides whether a missing executable gets an error dialog or is just
        /// logged.
        /// </summary>
        private void TryStartLauncherAndExit(bool updateSuccess)
        {
            string launcherPath = Path.Combine(Application.StartupPath, LauncherExecutableName);
            UpdateStatus($"Попытка запуска лаунчера: {launcherPath}");
            if (File.Exists(launcherPath))
            {
                try
                {
                    Process.Start(launcherPath);
                    UpdateStatus("Лаунчер успешно запущен.");
                }
                catch (Exception ex)
                {
                    UpdateStatus($"Ошибка при запуске лаунчера: {ex.Message}");
                    MessageBox.Show($"Не удалось запустить лаунчер ({LauncherExecutableName}):\n{ex.Message}", "Ошибка запуска", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                if (updateSuccess)
                {
                    UpdateStatus($"Файл лаунчера {LauncherExecutableName} не найден после обновления!");
                    MessageBox.Show($"Файл лаунчера ({LauncherExecutableName}) не найден после обновления. Проверьте содержимое launcher.xml.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    UpdateStatus($"Файл лаунчера {LauncherExecutableName} не найден.");
                }
            }
            UpdateStatus("Закрытие приложения-обновлятора...");
            // Application.Exit closes the forms, but the caller's remaining statements still run
            // after this returns.
            Application.Exit();
        }

        /// <summary>
        /// Status goes only to the console with a timestamp; the form shows no text, only the
        /// progress bar.
        /// </summary>
        private void UpdateStatus(string message)
        {
            Console.WriteLine($"[STATUS] {DateTime.Now}: {message}");
        }

        private void progressBar1_Click(object sender, EventArgs e)
        {

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a small borderless, centered window with no taskbar entry and a wait cursor,
        /// holding only the progress bar, and hooks Load so the update starts when the form
        /// appears.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(12, 12);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(257, 26);
            this.progressBar1.TabIndex = 0;
            this.progressBar1.UseWaitCursor = true;
            this.progressBar1.Click += new System.EventHandler(this.progressBar1_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(281, 50);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "launcher updater";
            this.UseWaitCursor = true;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
        }
    }
}
