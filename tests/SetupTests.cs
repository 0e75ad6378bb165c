/*
 * Tests the setup engine against a scratch folder. Each test builds a machine state from plain
 * files, runs Engine.InstallPlan, Install or Remove, and then checks the files, the
 * previous-copies folder and the uninstall registry entry. The constructor makes a fresh folder,
 * makes it current and clears what lies outside it. Dispose restores the start folder, clears
 * again and deletes the scratch folder. Failure tests block a folder with a plain file and check
 * both the returned message and what Install leaves behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace CyberScreenSaverSetup.Tests
{
    // Engine works on process-wide state (the current folder, the registry, SetupLog), so all
    // tests stand in this one class, which xunit runs one test at a time. Under Mono the system
    // and Program Files folders are the current folder, which each test sets to a new empty one.
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" form is 32 hex digits without dashes, so every test instance gets a folder
        /// of its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Dispose sets this back before deleting the scratch folder, so the process is not left
        /// standing in a removed folder.
        /// </summary>
        private readonly string startFolder = Environment.CurrentDirectory;
        /// <summary>
        /// The bytes Install writes as the screensaver; tests compare written files to them and
        /// also plant them under another product name.
        /// </summary>
        private readonly byte[] payload = Payload.Get("payload.scr");
        /// <summary>
        /// Three bytes unlike the payload, so a test can tell an earlier screensaver from the newly
        /// written one.
        /// </summary>
        private readonly byte[] earlier = { 1, 2, 3 };

        public SetupTests()
        {
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            // Clearing at start as well means a test does not depend on an earlier test having
            // cleaned up after itself.
            Clean();
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = startFolder;
            Clean();
            Directory.Delete(folder, true);
        }

        // The previous folder and the installed-apps entry lie outside the test's folder.
        private static void Clean()
        {
            // PreviousDir may be a plain file, as one failure test plants, so both the file case
            // and the folder case are cleared.
            if (File.Exists(Product.PreviousDir)) File.Delete(Product.PreviousDir);
            if (Directory.Exists(Product.PreviousDir)) Directory.Delete(Product.PreviousDir, true);
            // Passing false to DeleteSubKeyTree means a missing entry is not an error.
            using (RegistryKey root = Product.UninstallRoot())
                root.DeleteSubKeyTree(Product.UninstallKeyPath, false);
        }

        private static string InSystem(string name)
        {
            return Path.Combine(Product.System32, name);
        }

        [Fact]
        public void InstallPlanOnAnEmptyMachineListsFiveStepsAndNothingToCopy()
        {
            List<string> plan = Engine.InstallPlan();

            // Only step lines begin with a digit, a dot and a space; the indented detail lines
            // under them are not counted.
            Assert.Equal(5, plan.Count(line => Regex.IsMatch(line, @"^\d\. ")));
            Assert.Contains("     none present - nothing to copy", plan);
            Assert.Contains("     CyberScreenSaver.scr   (new)", plan);
        }

        [Fact]
        public void InstallWritesTheScreensaverProgramFolderAndEntry()
        {
            Assert.StartsWith("CyberScreenSaver 2.1.0 - License Agreement", Payload.Text("EULA.txt"));

            Assert.Null(Engine.Install());

            Assert.Equal(payload, File.ReadAllBytes(InSystem("CyberScreenSaver.scr")));
            foreach (string name in Product.Docs.Concat(new[] { Product.UninstallerName }))
                Assert.True(File.Exists(Path.Combine(Product.ProgramDir, name)), name);
            using (RegistryKey root = Product.UninstallRoot())
            using (RegistryKey entry = root.OpenSubKey(Product.UninstallKeyPath))
                Assert.Equal("2.1.0", entry.GetValue("DisplayVersion"));
        }

        [Fact]
        public void RemoveAfterInstallLeavesNothingOfOurs()
        {
            // An earlier screensaver makes Install keep a copy, so there is a previous folder to remove.
            File.WriteAllBytes(InSystem("CyberScreenSaver.scr"), payload);
            Assert.Null(Engine.Install());
            Assert.True(Directory.Exists(Product.PreviousDir));

            Assert.Null(Engine.Remove());

            Assert.False(File.Exists(InSystem("CyberScreenSaver.scr")));
            Assert.False(Directory.Exists(Product.ProgramDir));
            Assert.False(Directory.Exists(Product.PreviousDir));
            using (RegistryKey root = Product.UninstallRoot())
            using (RegistryKey entry = root.OpenSubKey(Product.UninstallKeyPath))
                Assert.Null(entry);
        }

        [Fact]
        public void UpgradeKeepsCopiesAndRetiresOnlyFilesOfOurs()
        {
            File.WriteAllBytes(InSystem("CyberScreenSaver.scr"), earlier);
            File.WriteAllBytes(InSystem("CyberClock.scr"), payload);
            // The setup program itself is an exe of another product name.
            File.Copy(typeof(Engine).Assembly.Location, InSystem("CyberNetwork.scr"));

            List<string> plan = Engine.InstallPlan();
            // plan[0] is the first step's heading, and plan[1] and plan[2] list the two existing
            // files found in the system folder.
            Assert.Equal(new[] { "     " + InSystem("CyberScreenSaver.scr"), "     " + InSystem("CyberClock.scr") },
                         plan.Skip(1).Take(2));
            // plan[5] is the line for the new screensaver, which notes that it overwrites the one
            // already there.
            Assert.EndsWith("(replaces the existing file)", plan[5]);
            Assert.Equal("     CyberClock.scr", plan[7]);
            Assert.StartsWith("   If Windows was set", plan[8]);
            // The setup exe copied as CyberNetwork.scr must appear nowhere in the plan, although
            // its extension matches.
            Assert.DoesNotContain(plan, line => line.Contains("CyberNetwork"));

            Assert.Null(Engine.Install());
            Assert.Equal(earlier, File.ReadAllBytes(Path.Combine(Product.PreviousDir, "CyberScreenSaver.scr")));
            Assert.Equal(payload, File.ReadAllBytes(Path.Combine(Product.PreviousDir, "CyberClock.scr")));
            Assert.Equal(payload, File.ReadAllBytes(InSystem("CyberScreenSaver.scr")));
            Assert.False(File.Exists(InSystem("CyberClock.scr")));
            Assert.True(File.Exists(InSystem("CyberNetwork.scr")));

            var lines = new List<string>();
            // The delegate is held in a variable so that the same instance is removed in finally;
            // otherwise the static event would keep collecting lines in later tests.
            Action<string> collect = lines.Add;
            SetupLog.LineWritten += collect;
            try { Assert.Null(Engine.Remove()); }
            finally { SetupLog.LineWritten -= collect; }
            Assert.True(File.Exists(InSystem("CyberNetwork.scr")));
            Assert.Contains(lines, line => line.EndsWith(InSystem("CyberNetwork.scr") + " - it is not a file of this product"));
        }

        [Fact]
        public void FailureAfterWritingPutsTheEarlierFilesBack()
        {
            // A plain file where the program folder should be stops Install after the screensaver was written.
            Directory.CreateDirectory(Product.VendorDir);
            // A plain file at ProgramDir makes creating the program folder fail after the
            // screensaver is already in the system folder.
            File.WriteAllText(Product.ProgramDir, "");

            // Nothing existed before this run, so putting things back means removing the
            // screensaver that was just written.
            Assert.EndsWith("The earlier files were put back as listed in the log.", Engine.Install());
            Assert.False(File.Exists(InSystem("CyberScreenSaver.scr")));

            File.WriteAllBytes(InSystem("CyberScreenSaver.scr"), earlier);
            File.WriteAllBytes(InSystem("CyberClock.scr"), payload);

            // On this run, rollback restores the earlier bytes of CyberScreenSaver.scr and brings
            // back CyberClock.scr, which Install had retired.
            Assert.EndsWith("The earlier files were put back as listed in the log.", Engine.Install());
            Assert.Equal(earlier, File.ReadAllBytes(InSystem("CyberScreenSaver.scr")));
            Assert.Equal(payload, File.ReadAllBytes(InSystem("CyberClock.scr")));
        }

        [Fact]
        public void NothingChangesWhenTheCopiesCannotBeKept()
        {
            // A plain file where the previous folder should be.
            Directory.CreateDirectory(Product.DataDir);
            File.WriteAllText(Product.PreviousDir, "");
            File.WriteAllBytes(InSystem("CyberScreenSaver.scr"), earlier);

            // The copies are taken before anything is written, so failing here leaves the earlier
            // screensaver untouched.
            Assert.StartsWith("the existing files could not be copied to " + Product.PreviousDir, Engine.Install());
            Assert.Equal(earlier, File.ReadAllBytes(InSystem("CyberScreenSaver.scr")));
        }

        [Fact]
        public void LogHoldsEarlierLinesAfterItsHeaderAndOpensOnce()
        {
            // Lines written before Open are held and are written to the file only once the header
            // exists.
            SetupLog.Write("held line one");
            SetupLog.Write("held line two");
            SetupLog.Open("install");
            string path = SetupLog.FilePath;
            // A second Open keeps the first file and writes no second header, as the Single check
            // below confirms.
            SetupLog.Open("remove");

            Assert.Equal(path, SetupLog.FilePath);
            Assert.Equal(Product.LogDir, Path.GetDirectoryName(path));
            // The file name is "setup-", eight digits, a dash, six digits, and ".log".
            Assert.Matches(@"^setup-\d{8}-\d{6}\.log$", Path.GetFileName(path));
            string[] lines;
            // ReadWrite sharing lets this read succeed while the log may still hold the file open
            // for writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                lines = reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("CyberScreenSaver Setup 2.1.0  -  install", lines[0]);
            Assert.StartsWith("machine ", lines[1]);
            int one = Array.FindIndex(lines, line => line.EndsWith("  held line one"));
            int two = Array.FindIndex(lines, line => line.EndsWith("  held line two"));
            // one > 1 places the held lines after the header line and the machine line, in the
            // order they were written.
            Assert.True(one > 1 && two > one);
            Assert.Single(lines, line => line.Contains(" Setup 2.1.0  -  "));
        }
    }
}
