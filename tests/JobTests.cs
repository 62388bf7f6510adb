/*
 * Runs the updater end to end through UpdaterRun for three cases: a newer served version, an equal
 * version, and a server that cannot be reached or gives an unreadable version. Each test lays out
 * the program and served folders, calls Run once, and then checks four things: the files in the
 * program folder, the console output, the titles of the error dialogs, and whether the launcher
 * left its trace file.
 */
using Xunit;

namespace launcher_updater.Tests
{
    public class JobTests
    {
        [Fact]
        public void NewerServerVersion_DownloadsListedFiles_SavesLauncherXml_StartsLauncher()
        {
            using (var run = new UpdaterRun())
            {
                // The listed file data/settings.ini sits in a subfolder, so the check on it also
                // shows that the file arrives under data/ in the program folder.
                UpdaterRun.Write(run.ServedFolder, "launcher.xml", UpdaterRun.LauncherXml("1.2.0.0", "readme.txt", "data/settings.ini"));
                UpdaterRun.Write(run.ServedFolder, "readme.txt", "readme 1.2");
                UpdaterRun.Write(run.ServedFolder, "data/settings.ini", "[launcher]\nlanguage=ru\n");

                run.Run();

                Assert.Equal("readme 1.2", run.Installed("readme.txt"));
                Assert.Equal("[launcher]\nlanguage=ru\n", run.Installed("data/settings.ini"));
                Assert.Equal("1.2.0.0", run.InstalledVersion);
                Assert.Contains("Все файлы успешно загружены!", run.Output);
                Assert.Contains("Лаунчер успешно запущен.", run.Output);
                Assert.True(run.LauncherStarted);
                // An empty list means no visible window whose title starts with the error word
                // appeared during the run.
                Assert.Empty(run.Dialogs);
            }
        }

        [Fact]
        public void SameVersion_DownloadsNothing_StartsLauncher()
        {
            using (var run = new UpdaterRun())
            {
                string xml = UpdaterRun.LauncherXml("1.2.0.0", "readme.txt");
                // Both folders hold the same text, so the local and served versions are equal.
                UpdaterRun.Write(run.ProgramFolder, "launcher.xml", xml);
                UpdaterRun.Write(run.ServedFolder, "launcher.xml", xml);
                UpdaterRun.Write(run.ServedFolder, "readme.txt", "readme 1.2");

                run.Run();

                // Null means readme.txt was never written to the program folder, although the
                // server offers it.
                Assert.Null(run.Installed("readme.txt"));
                Assert.Equal(xml, run.Installed("launcher.xml"));
                Assert.Contains("У вас установлена последняя версия.", run.Output);
                Assert.True(run.LauncherStarted);
                Assert.Empty(run.Dialogs);
            }
        }

        // null: nothing listens behind http_proxy; else the launcher.xml that the server gives.
        [Theory]
        [InlineData(null)]
        [InlineData("<launcher><version>новая</version></launcher>")]
        public void ServerOutOfReachOrVersionUnreadable_TriesThrice_ShowsDialog_StartsInstalledLauncher(string served)
        {
            using (var run = new UpdaterRun())
            {
                string installed = UpdaterRun.LauncherXml("1.0.0.0", "readme.txt");
                UpdaterRun.Write(run.ProgramFolder, "launcher.xml", installed);
                // With served null, nothing is written and Run gets false, so http_proxy points at
                // a closed port. Otherwise the server is up but its version text cannot be read as
                // a version.
                if (served != null)
                {
                    UpdaterRun.Write(run.ServedFolder, "launcher.xml", served);
                }

                run.Run(served != null);

                Assert.Contains("Ошибка загрузки (попытка 2)", run.Output);
                Assert.Contains("Ошибка после 3 попыток", run.Output);
                // Run counts each dialog window once, so a single entry means one connection
                // dialog after all three attempts, not one dialog per attempt.
                Assert.Equal(new[] { "Ошибка подключения" }, run.Dialogs);
                Assert.Equal(installed, run.Installed("launcher.xml"));
                Assert.Contains("Лаунчер успешно запущен.", run.Output);
                Assert.True(run.LauncherStarted);
            }
        }
    }
}
