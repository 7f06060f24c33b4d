/*
 * Integration tests run VersionUpdate.exe under mono as a child process and check how it replaces
 * igl_bd.dll in an install folder with the copy from its working folder. Each test gets a temp
 * root holding a working folder with the new library, an install folder with the old one, and a
 * file-based registry that mono is pointed at through MONO_REGISTRY_PATH. SetKey must run before
 * Start or Run for the program to find the install through the registry. AssertUpdated then checks
 * for the new content plus exactly one timestamped backup holding the old content.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

namespace EtalonDllCpy.Tests
{
    // Each test starts VersionUpdate.exe under mono in a fresh working folder with its own registry.
    public class ProgramTests : IDisposable
    {
        private const string DiskInstall = "/VALREVIA/EKBD";
        /// <summary>
        /// Dispose deletes this whole temp tree, so every path a test writes, except the disk
        /// install, lives under it.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("vu").FullName;
        private readonly string work;
        private readonly string install;

        public ProgramTests()
        {
            work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            install = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            File.WriteAllText(Path.Combine(work, "igl_bd.dll"), "new");
            File.WriteAllText(Path.Combine(install, "igl_bd.dll"), "old");
        }

        public void Dispose() => Directory.Delete(root, true);

        private void SetKey(string execFileDir)
        {
            // Builds the LocalMachine key path under the temp registry root, and writes a
            // values.xml with one string value named ExecFileDir set to the given folder.
            string key = Directory.CreateDirectory(
                Path.Combine(root, "registry", "LocalMachine", "software", "valrevia", "ekbd")).FullName;
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values>\n<value name=\"ExecFileDir\"\ntype=\"string\">" + execFileDir + "</value>\n</values>\n");
        }

        private Process Start()
        {
            var info = new ProcessStartInfo("mono", Path.Combine(AppContext.BaseDirectory, "VersionUpdate.exe"))
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Points mono's registry at the temp tree, so the key written by SetKey is the one the
            // program reads.
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
            // A UTF-8 locale pairs with StandardOutputEncoding so the Cyrillic messages arrive
            // intact for the Contains checks.
            info.Environment["LANG"] = "C.UTF-8";
            Process process = Process.Start(info)!;
            // Closing stdin right away gives the program end of input, so any console read cannot
            // leave it waiting.
            process.StandardInput.Close();
            return process;
        }

        private string Run()
        {
            using Process process = Start();
            // Draining stdout before WaitForExit keeps a full pipe from blocking the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        private static void AssertUpdated(string dir)
        {
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "igl_bd.dll")));
            // Exactly one backup may exist, and its name must carry the swap time, as in
            // igl_bd_YYYY-MM-DD_hh-mm-ss.dll.
            string backup = Assert.Single(Directory.GetFiles(dir, "igl_bd_*.dll"));
            Assert.Matches(@"igl_bd_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.dll$", backup);
            Assert.Equal("old", File.ReadAllText(backup));
        }

        [Fact]
        public void UpdatesInstallFoundThroughRegistryKeyAndLogs()
        {
            SetKey(install);

            string output = Run();

            Assert.Contains("Файл библиотеки успешно заменен", output);
            AssertUpdated(install);
            string log = File.ReadAllText(Path.Combine(work, "logs", DateTime.Now.ToString("yyyy-MM-dd") + ".txt"));
            Assert.Contains("Найден ключ реестра", log);
            Assert.Contains("Файл библиотеки успешно заменен", log);
        }

        [Fact]
        public async Task LocksInstallDuringSwapAndUnlocksAfter()
        {
            SetKey(install);
            // The test expects this upd.ini from the working folder to show up in the install's
            // COMMON folder as a lock during the swap.
            File.WriteAllText(Path.Combine(work, "upd.ini"), "lock");
            string lockFile = Path.Combine(Directory.CreateDirectory(
                Path.Combine(install, "UNITED_BD", "DataBASE", "COMMON")).FullName, "upd.ini");

            using Process process = Start();
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            bool lockSeen = false;
            // Polls every 200 ms until the lock is present while the install still holds the old
            // library, which shows the lock goes on before the swap. The loop also ends if the
            // process exits first.
            while (!process.HasExited && !lockSeen)
            {
                lockSeen = File.Exists(lockFile) && File.ReadAllText(Path.Combine(install, "igl_bd.dll")) == "old";
                Thread.Sleep(200);
            }
            process.WaitForExit();

            Assert.True(lockSeen);
            Assert.False(File.Exists(lockFile));
            Assert.Contains("ИПС разблокирована", await output);
            AssertUpdated(install);

            // Both tries fail when a backup of each coming second is already there: the lock still comes off.
            File.WriteAllText(lockFile, "lock");
            for (int s = 0; s < 10; s++)
            {
                // Pre-creates backup names for the next ten seconds, so whatever second the
                // program stamps is already taken and its copy fails.
                File.WriteAllText(Path.Combine(install, DateTime.Now.AddSeconds(s).ToString("'igl_bd_'yyyy-MM-dd_HH-mm-ss'.dll'")), "");
            }
            Assert.Contains("Произошла I/O ошибка", Run());
            Assert.False(File.Exists(lockFile));
        }

        [Fact]
        public void FindsInstallOnDiskWhenKeyIsMissingOrStale()
        {
            // Runs only where no /VALREVIA exists, so that no real install is touched.
            if (Directory.Exists("/VALREVIA"))
            {
                return;
            }

            // With no registry key and no disk install, the program only asks for the library to
            // be copied.
            Assert.Contains("Просьба скопировать файл библиотеки igl_bd.dll", Run());
            try
            {
                Directory.CreateDirectory(DiskInstall);
                File.WriteAllText(Path.Combine(DiskInstall, "igl_bd.dll"), "old");
                Assert.Contains("Каталог ИПС найден", Run());
                AssertUpdated(DiskInstall);

                Directory.Delete("/VALREVIA", true);
                Directory.CreateDirectory(DiskInstall);
                File.WriteAllText(Path.Combine(DiskInstall, "igl_bd.dll"), "old");
                // The key names a folder that was never created, so the program must fall back to
                // the disk path.
                SetKey(Path.Combine(root, "removed"));
                Assert.Contains("Каталог установки ИПС перемешен или удален", Run());
                AssertUpdated(DiskInstall);
            }
            finally
            {
                // Removes the disk tree even when an assertion above failed.
                Directory.Delete("/VALREVIA", true);
            }
        }

        [Fact]
        public void LeavesInstallUntouchedWithoutNewLibrary()
        {
            SetKey(install);
            File.Delete(Path.Combine(work, "igl_bd.dll"));

            Assert.Contains("Файл библиотеки не найден", Run());
            // The install holds only its original file, so no backup was made.
            Assert.Equal(new[] { Path.Combine(install, "igl_bd.dll") }, Directory.GetFiles(install));
            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "igl_bd.dll")));
        }
    }
}
