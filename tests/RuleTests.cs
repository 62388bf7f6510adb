/*
 * Checks edge rules of the updater through UpdaterRun: an unreadable local launcher.xml, listed
 * paths that leave the program folder or are missing, and a newer version that lists no files. In
 * every case the launcher must still start.
 */
using System.IO;
using Xunit;

namespace launcher_updater.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("<launcher><version>1.x</version></launcher>")]
        [InlineData("not xml")]
        public void UnreadableLocalVersion_CountsAsNone(string installed)
        {
            using (var run = new UpdaterRun())
            {
                UpdaterRun.Write(run.ProgramFolder, "launcher.xml", installed);
                UpdaterRun.Write(run.ServedFolder, "launcher.xml", UpdaterRun.LauncherXml("1.0.0.0", "readme.txt"));
                UpdaterRun.Write(run.ServedFolder, "readme.txt", "readme 1.0");

                run.Run();

                Assert.Contains("Локальный launcher.xml поврежден или отсутствует.", run.Output);
                Assert.Equal("readme 1.0", run.Installed("readme.txt"));
                Assert.Equal("1.0.0.0", run.InstalledVersion);
                Assert.True(run.LauncherStarted);
            }
        }

        [Fact]
        public void PathOutsideFolderRefused_MissingFileReported_OtherFilesStillArrive_OldLauncherXmlKept()
        {
            using (var run = new UpdaterRun())
            {
                UpdaterRun.Write(run.ProgramFolder, "launcher.xml", UpdaterRun.LauncherXml("0.9.0.0"));
                // The three entries are one path climbing out with ../, one that is never served,
                // and one that is served normally.
                UpdaterRun.Write(run.ServedFolder, "launcher.xml", UpdaterRun.LauncherXml("1.0.0.0", "../outside.txt", "missing.txt", "good.txt"));
                // Path.Combine does not normalise "..", so this file lands in the served folder,
                // one level above launcher_data.
                UpdaterRun.Write(run.ServedFolder, "../outside.txt", "outside");
                UpdaterRun.Write(run.ServedFolder, "good.txt", "good");

                run.Run();

                // ProgramFolder combined with ".." is the run's temporary root, so this checks
                // that nothing was written just outside the program folder.
                Assert.False(File.Exists(Path.Combine(run.ProgramFolder, "..", "outside.txt")));
                Assert.Contains("выходит за пределы папки приложения", run.Output);
                Assert.Contains("Ошибка загрузки missing.txt", run.Output);
                // Two dialogs are expected, both titled "Ошибка загрузки", each one a different
                // window.
                Assert.Equal(new[] { "Ошибка загрузки", "Ошибка загрузки" }, run.Dialogs);
                Assert.Equal("good", run.Installed("good.txt"));
                Assert.DoesNotContain("Все файлы успешно загружены!", run.Output);
                Assert.Equal("0.9.0.0", run.InstalledVersion);
                Assert.True(run.LauncherStarted);
            }
        }

        [Fact]
        public void NewerVersionListingNoFiles_SavesLauncherXml_StartsLauncher()
        {
            using (var run = new UpdaterRun())
            {
                // With no file names, LauncherXml yields an empty files element.
                UpdaterRun.Write(run.ProgramFolder, "launcher.xml", UpdaterRun.LauncherXml("1.0.0.0"));
                UpdaterRun.Write(run.ServedFolder, "launcher.xml", UpdaterRun.LauncherXml("1.1.0.0"));

                run.Run();

                Assert.Contains("Нет файлов для загрузки в launcher.xml сервера.", run.Output);
                Assert.Equal("1.1.0.0", run.InstalledVersion);
                Assert.True(run.LauncherStarted);
            }
        }
    }
}
