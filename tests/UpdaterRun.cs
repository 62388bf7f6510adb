/*
 * Gives each test an isolated temporary root holding a program folder and a served folder. The
 * program folder gets copies of the built updater and the launcher. Run starts update_server.py,
 * or only picks a closed port, and then runs the updater under mono with http_proxy aimed at that
 * port. While it runs, Run polls the display with xdotool, records error dialog titles and
 * dismisses them with Return. Afterwards, Output, Dialogs, Installed, InstalledVersion and
 * LauncherStarted expose the result, and Dispose deletes the whole root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace launcher_updater.Tests
{
    // Runs the built launcher_updater.exe under Mono as a user would: from a program folder of its own, with the
    // stand-in launcher beside it and stubs/update_server.py serving a folder that the test lays out.
    // Error dialogs are closed with xdotool on the same display, and their titles kept.
    internal sealed class UpdaterRun : IDisposable
    {
        /// <summary>
        /// Reads Form1's private constant through reflection, so the launcher copy gets exactly the
        /// file name the updater starts.
        /// </summary>
        public static readonly string LauncherName = (string)typeof(Form1)
            .GetField("LauncherExecutableName", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        private readonly string _root = Path.Combine(Path.GetTempPath(), "launcher_updater_" + Guid.NewGuid().ToString("N"));

        public UpdaterRun()
        {
            Directory.CreateDirectory(ProgramFolder);
            Directory.CreateDirectory(ServedFolder);
            File.Copy(typeof(Form1).Assembly.Location, Path.Combine(ProgramFolder, "launcher_updater.exe"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stand_in_launcher.exe"), Path.Combine(ProgramFolder, LauncherName));
        }

        public string ProgramFolder => Path.Combine(_root, "program");
        public string ServedFolder => Path.Combine(_root, "served", "launcher_data");
        public string Output { get; private set; }
        public List<string> Dialogs { get; } = new List<string>();
        /// <summary>
        /// Parses the program folder's launcher.xml and returns the text of its version element.
        /// </summary>
        public string InstalledVersion => XDocument.Parse(Installed("launcher.xml")).Root.Element("version").Value;
        public bool LauncherStarted => File.Exists(Path.Combine(ProgramFolder, "launcher_started.txt"));

        public static string LauncherXml(string version, params string[] files)
        {
            return $"<launcher><version>{version}</version><files>{string.Concat(files.Select(f => $"<file>{f}</file>"))}</files></launcher>";
        }

        public static void Write(string folder, string relativePath, string content)
        {
            string path = Path.Combine(folder, relativePath);
            // Creates parent folders first, so paths such as data/settings.ini can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public string Installed(string relativePath)
        {
            string path = Path.Combine(ProgramFolder, relativePath);
            // Returns null when the file is absent, which tests use to assert that nothing was
            // installed.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        // Runs the program to its end; with serverUp false, http_proxy points at a port where nothing listens.
        public void Run(bool serverUp = true)
        {
            Process server = null;
            int port;
            if (serverUp)
            {
                server = Start("python3", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_server.py")}\" \"{Path.GetDirectoryName(ServedFolder)}\"", _root, null);
                // The server's first output line must be the port number it listens on.
                port = int.Parse(server.StandardOutput.ReadLine());
            }
            else
            {
                // Binding to port 0 lets the system pick a free port. Stopping the listener at
                // once leaves that port with nothing behind it, so every connection attempt fails.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }
            try
            {
                Process updater = Start("mono", "launcher_updater.exe", ProgramFolder, $"http://127.0.0.1:{port}");
                // Stdout is read in the background so the updater cannot block on a full pipe
                // while the loop waits.
                var output = updater.StandardOutput.ReadToEndAsync();
                var seen = new HashSet<string>();
                DateTime deadline = DateTime.Now.AddSeconds(60);
                while (!updater.WaitForExit(500))
                {
                    if (DateTime.Now > deadline)
                    {
                        updater.Kill();
                        throw new TimeoutException("launcher_updater.exe did not exit:\n" + output.Result);
                    }
                    var dialogs = Xdotool("search --onlyvisible --name .").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(id => new { id, name = Xdotool("getwindowname " + id).Trim() })
                        .Where(window => window.name.StartsWith("Ошибка")).ToList();
                    // The seen set holds window ids, so a dialog that is still open over several
                    // polls is recorded only once.
                    Dialogs.AddRange(dialogs.Where(dialog => seen.Add(dialog.id)).Select(dialog => dialog.name));
                    if (dialogs.Any())
                    {
                        Xdotool("key Return");
                    }
                }
                Output = output.Result;
            }
            finally
            {
                server?.Kill();
            }
        }

        private static Process Start(string fileName, string arguments, string folder, string proxy)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Together with the UTF-8 output encoding, this keeps the Cyrillic messages intact
            // when they are compared.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            if (proxy != null)
            {
                info.EnvironmentVariables["http_proxy"] = proxy;
            }
            Process process = Process.Start(info);
            // Stderr is drained and discarded, so a full stderr pipe cannot stall the child
            // process.
            process.BeginErrorReadLine();
            return process;
        }

        private static string Xdotool(string arguments)
        {
            using (Process xdotool = Start("xdotool", arguments, ".", null))
            {
                string output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }
    }
}
