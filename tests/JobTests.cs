/*
 * Runs the built prepackager.exe under mono as a child process, each test in its own temp folder
 * seeded with three small files, and checks exit codes, console text and what lands on disk and in
 * the archive. Run builds the quoted command line, can put the bin folder first on PATH, and
 * collects both output streams. PathOf, Entries and Ini read results relative to that folder, and
 * Entries and Ini need the archive to exist. Several tests run prepackager twice, so the second
 * run sees what the first one stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace prepackager.Tests
{
    // Each test runs the built prepackager.exe under mono in a fresh working folder.
    public class JobTests : IDisposable
    {
        static readonly String BinDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly char Sep = Path.DirectorySeparatorChar;
        /// <summary>
        /// Semicolon-separated list; the asserts show that "|res" puts myApp.ico under res/ both in
        /// the stored package and in the archive.
        /// </summary>
        const String List = "myApp.mif;myApp.dll;myApp.ico|res";
        /// <summary>
        /// Archive path the tests expect, relative to the working folder, for module myApp and
        /// configuration Win32_Debug.
        /// </summary>
        const String Archive = "run/myApp_Win32_Debug.brewmp";
        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens; xUnit makes a new instance per test, so
        /// no two tests share a folder.
        /// </summary>
        readonly String _dir = Path.Combine(Path.GetTempPath(), "prepackager-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            Directory.CreateDirectory(_dir);
            // Each file holds its own name, and these three are the only entries, which is why
            // tests check for a count of 3 to prove nothing was written.
            foreach (String name in new[] { "myApp.mif", "myApp.dll", "myApp.ico" })
                File.WriteAllText(Path.Combine(_dir, name), name);
        }

        public void Dispose()
        {
            // Recursive, so it also removes package, run and anything else prepackager left
            // behind.
            Directory.Delete(_dir, true);
        }

        (int code, String output, String error) Run(bool packagerOnPath, params String[] args)
        {
            // Each argument is wrapped in quotes so that one containing a space still arrives as
            // one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + Path.Combine(BinDir, "prepackager.exe") + "\" " + String.Join(" ", args.Select(a => "\"" + a + "\"")),
                WorkingDirectory = _dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // With false, the child inherits the current PATH unchanged, so a bmppackager.exe in
            // the bin folder is not found this way.
            if (packagerOnPath)
                info.EnvironmentVariables["PATH"] = BinDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(info))
            {
                // Stderr is read asynchronously while stdout is read synchronously, so the child
                // can't stall on a full stderr pipe while this side waits on stdout.
                var error = process.StandardError.ReadToEndAsync();
                String output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        String PathOf(String relative)
        {
            // Lets tests write paths with '/' on any platform.
            return Path.Combine(_dir, relative.Replace('/', Sep));
        }

        String[] Entries()
        {
            // Sorted so comparisons don't depend on the order entries were written.
            using (ZipArchive zip = ZipFile.OpenRead(PathOf(Archive)))
                return zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
        }

        String Ini()
        {
            // Carriage returns are stripped so the asserts hold for either line ending.
            using (ZipArchive zip = ZipFile.OpenRead(PathOf(Archive)))
            using (StreamReader reader = new StreamReader(zip.GetEntry("ModUserDataSettings.ini").Open()))
                return reader.ReadToEnd().Replace("\r", "");
        }

        [Fact]
        public void UsageIsPrintedForHelpOrAWrongCount()
        {
            // One argument and two arguments both count as wrong, each expecting exit 254 and
            // usage text on stdout.
            foreach (String[] args in new[] { new[] { "help" }, new[] { List, "Win32_Debug" } })
            {
                var run = Run(true, args);
                Assert.Equal(254, run.code);
                Assert.Contains("Usage", run.output);
            }
            Assert.Equal(3, Directory.GetFileSystemEntries(_dir).Length);
        }

        [Fact]
        public void BadInputAbortsWithoutWriting()
        {
            // Each case pairs arguments with the first stderr line expected; every case exits with
            // 1.
            var cases = new[]
            {
                (new[] { "myApp.mif;nope.dll", "Win32_Debug", "myApp" }, "Aborting: file not found - \"nope.dll\""),
                (new[] { "myApp.mif", "Win32/Debug", "myApp" }, "Aborting: invalid filepath characters in input string."),
                (new[] { "myApp.dll", "Win32_Debug", "myApp" }, "Aborting: mif file missing from input string."),
                (new[] { "myApp.mif", "Win32_Debug", "other" }, "Aborting: module name does not match the mif filename."),
            };
            foreach (var (args, message) in cases)
            {
                var run = Run(true, args);
                Assert.Equal(1, run.code);
                Assert.StartsWith(message + Environment.NewLine, run.error);
            }
            Assert.Equal(3, Directory.GetFileSystemEntries(_dir).Length);
        }

        [Fact]
        public void FirstRunStoresAndPacksEveryFile()
        {
            var run = Run(true, List, "Win32_Debug", "myApp");

            Assert.Equal(0, run.code);
            Assert.True(File.Exists(PathOf("package/Win32_Debug/myApp/myApp.dll")));
            Assert.True(File.Exists(PathOf("package/Win32_Debug/myApp/res/myApp.ico")));
            Assert.Equal(new[] { "myApp.dll", "myApp.mif", "res/myApp.ico" }, Entries());
            Assert.Contains("res/myApp.ico", run.error);
            // The temp folder must be gone after a successful run.
            Assert.False(Directory.Exists(PathOf("temp")));
        }

        [Fact]
        public void UnchangedPackageIsNotRebuilt()
        {
            Run(true, List, "Win32_Debug", "myApp");
            // With the archive deleted, a second identical run must not recreate it.
            File.Delete(PathOf(Archive));

            var run = Run(true, List, "Win32_Debug", "myApp");

            Assert.Equal(0, run.code);
            Assert.Contains("No brewmp file generated: package is up-to-date", run.output);
            Assert.False(File.Exists(PathOf(Archive)));
        }

        [Fact]
        public void ChangedFilesAreReplacedAndAFullChangeHasNoIni()
        {
            Run(true, List, "Win32_Debug", "myApp");
            // Only the icon is newer and new.txt is added, so the archive gets the ini, mif,
            // new.txt and the icon but not the dll.
            File.SetLastWriteTime(PathOf("myApp.ico"), DateTime.Now.AddHours(1));
            File.WriteAllText(PathOf("new.txt"), "new");

            Assert.Equal(0, Run(true, List + ";new.txt", "Win32_Debug", "myApp").code);

            Assert.Equal(new[] { "ModUserDataSettings.ini", "myApp.mif", "new.txt", "res/myApp.ico" }, Entries());
            String ini = Ini();
            Assert.StartsWith("[UserData]\n\nReplaceIfPresentList=\\\nmyApp.mif \\\nres/myApp.ico \\\n\n", ini);
            Assert.DoesNotContain("new.txt", ini);

            // Once every listed file is newer, the archive holds all four files and no ini.
            foreach (String name in new[] { "myApp.mif", "myApp.dll", "myApp.ico", "new.txt" })
                File.SetLastWriteTime(PathOf(name), DateTime.Now.AddHours(2));
            Run(true, List + ";new.txt", "Win32_Debug", "myApp");
            Assert.Equal(new[] { "myApp.dll", "myApp.mif", "new.txt", "res/myApp.ico" }, Entries());
        }

        [Fact]
        public void DroppedFileIsListedAndDeleted()
        {
            Run(true, List, "Win32_Debug", "myApp");

            // Leaving the icon out of the list makes the ini's DeleteList name it and removes its
            // stored copy.
            Assert.Equal(0, Run(true, "myApp.mif;myApp.dll", "Win32_Debug", "myApp").code);

            Assert.Contains("DeleteList= \\\nres/myApp.ico\n", Ini());
            Assert.False(File.Exists(PathOf("package/Win32_Debug/myApp/res/myApp.ico")));
            Assert.True(File.Exists(PathOf("package/Win32_Debug/myApp/myApp.dll")));
        }

        [Fact]
        public void PackagerThatCannotStartIsReported()
        {
            // Without the bin folder on PATH the exit code is still 0, but the output names
            // bmppackager.exe and neither temp nor the archive remains.
            var run = Run(false, List, "Win32_Debug", "myApp");

            Assert.Equal(0, run.code);
            Assert.Contains("bmppackager.exe", run.output);
            Assert.False(Directory.Exists(PathOf("temp")));
            Assert.False(File.Exists(PathOf(Archive)));
        }
    }
}
