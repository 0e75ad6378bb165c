/*
 * Installs and removes a Windows screensaver product: it plans each change in words, backs up
 * existing files, writes the screensaver and program files, registers an installed-apps entry,
 * verifies everything by SHA-256, and rolls back on failure. Product holds the fixed names and
 * folder paths that every other class derives its locations from. SetupLog records each step to a
 * file, buffering lines until Open creates it and reporting every line through an event. Payload
 * reads embedded resources, and Engine uses both to inspect the machine, describe the work, and
 * perform Install or Remove.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CyberScreenSaverSetup
{
    /// <summary>
    /// Every path is computed on each read from special folders, so nothing is cached and no call
    /// order is needed.
    /// </summary>
    internal static class Product
    {
        public const string Name = "CyberScreenSaver";
        public const string Version = "2.1.0";
        public const string Publisher = "KW Tech Solutions LLC";
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; UninstallKeyShown prefixes the hive only for text shown
        /// in the log.
        /// </summary>
        public const string UninstallKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EvsaVik.CyberScreenSaver";
        public const string UninstallerName = "CyberScreenSaver-Uninstall.exe";
        public const string ManualName = "CyberScreenSaver-Manual.html";

        // The screensaver this product installs, and the ones earlier versions
        // installed separately. Those are removed only when they are unmistakably ours.
        public static readonly string[] ScrNames = { "CyberScreenSaver.scr" };
        /// <summary>
        /// RunningSavers matches running processes against its own lowercase copy of these names,
        /// so a name added here must also be added there.
        /// </summary>
        public static readonly string[] RetiredScrs = {
            "CyberOscilloscope.scr", "CyberClock.scr", "CyberLiveNetwork.scr", "CyberNetwork.scr"
        };
        public static readonly string[] Docs = { "README.txt", "LICENSE.txt", ManualName };

        public static string System32
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.System); }
        }
        /// <summary>
        /// Parent of ProgramDir; Remove deletes it only when it is left empty.
        /// </summary>
        public static string VendorDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "EvsaVik");
            }
        }
        public static string ProgramDir
        {
            get { return Path.Combine(VendorDir, Name); }
        }
        /// <summary>
        /// Kept apart from ProgramDir, so the logs and backups are not inside the folder that
        /// removal empties file by file.
        /// </summary>
        public static string DataDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "EvsaVik", Name);
            }
        }
        public static string LogDir
        {
            get { return Path.Combine(DataDir, "logs"); }
        }
        public static string PreviousDir
        {
            get { return Path.Combine(DataDir, "previous"); }
        }
        public static string UninstallKeyPath
        {
            get { return UninstallKey; }
        }
        public static string UninstallKeyShown
        {
            get { return @"HKLM\" + UninstallKey; }
        }
        // The installed-apps entry is always kept in the 64-bit view of the registry.
        public static RegistryKey UninstallRoot()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        }
        /// <summary>
        /// Install copies the running setup program to this path unless it is already running from
        /// there.
        /// </summary>
        public static string Uninstaller
        {
            get { return Path.Combine(ProgramDir, UninstallerName); }
        }
    }

    // One log file per run of this program: setup-<timestamp>.log, under the
    // program data folder. Written as plain UTF-8 lines; lines written before the
    // file is opened are held and written once it is.
    internal static class SetupLog
    {
        /// <summary>
        /// Also serves as the lock for writer and failed, so buffering and opening never
        /// interleave.
        /// </summary>
        private static readonly List<string> pending = new List<string>();
        private static StreamWriter writer;
        /// <summary>
        /// Once set, it stays set for the process: Write neither buffers nor writes again, so lines
        /// after a failure reach only LineWritten.
        /// </summary>
        private static bool failed;
        /// <summary>
        /// Null until Open succeeds; InstallPlan shows a placeholder name while it is null.
        /// </summary>
        public static string FilePath;
        public static event Action<string> LineWritten;

        /// <summary>
        /// The handler sees every line even when the file is never written; the file gets the line
        /// only if Open has succeeded.
        /// </summary>
        public static void Write(string text)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
            Action<string> handler = LineWritten;
            // Called outside the lock, so a slow listener does not hold up other writers.
            if (handler != null) handler(line);
            lock (pending)
            {
                if (writer == null)
                {
                    // Before Open, lines are kept in memory and written after the header when the
                    // file is created.
                    if (!failed) pending.Add(line);
                    return;
                }
                // Flushed after each line so the log is complete up to the last step even if the
                // process ends abruptly.
                try { writer.WriteLine(line); writer.Flush(); }
                catch { failed = true; writer = null; }
            }
        }

        /// <summary>
        /// Only the first successful call does anything; later calls, or any call after a failure,
        /// return at once.
        /// </summary>
        public static void Open(string mode)
        {
            lock (pending)
            {
                if (writer != null || failed) return;
                try
                {
                    Directory.CreateDirectory(Product.LogDir);
                    FilePath = Path.Combine(Product.LogDir,
                        "setup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
                    // Opened for append without a byte-order mark; the name carries the time to
                    // the second, so one file per run in practice.
                    writer = new StreamWriter(FilePath, true, new UTF8Encoding(false));
                    writer.WriteLine(Product.Name + " Setup " + Product.Version + "  -  " + mode);
                    writer.WriteLine("machine " + Environment.MachineName + "  user " +
                        Environment.UserDomainName + "\\" + Environment.UserName +
                        "  Windows " + Environment.OSVersion.Version + "  started " +
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // Buffered lines come after the header, keeping their original timestamps.
                    foreach (string line in pending) writer.WriteLine(line);
                    pending.Clear();
                    writer.Flush();
                }
                catch (Exception e)
                {
                    // The log is evidence, not the point of the work: if it cannot
                    // be written, the work still proceeds. The failure itself is
                    // reported through LineWritten.
                    failed = true;
                    writer = null;
                    pending.Clear();
                    Action<string> handler = LineWritten;
                    if (handler != null) handler("the log file could not be written: " + e.Message);
                }
            }
        }
    }

    internal static class Payload
    {
        /// <summary>
        /// Returns null when no resource has this name; otherwise the whole stream is read into
        /// memory.
        /// </summary>
        public static byte[] Get(string name)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) return null;
                MemoryStream m = new MemoryStream();
                s.CopyTo(m);
                return m.ToArray();
            }
        }
        /// <summary>
        /// Never returns null: a missing resource yields a readable message in place of the text.
        /// </summary>
        public static string Text(string name)
        {
            byte[] d = Get(name);
            return d == null ? "(" + name + " is missing from this setup program)" : Encoding.UTF8.GetString(d);
        }
    }

    internal static class Engine
    {
        // Set the moment this process changes anything on the machine, so that a
        // close that would leave an install or a removal half done can be declined.
        public volatile static bool ChangesStarted;

        // ---- inspection -------------------------------------------------

        public static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }
        public static string Sha256File(string path)
        {
            return Sha256(File.ReadAllBytes(path));
        }

        // A file on disk is ours only if its product name says so; a file of
        // another product that shares a retired name is left alone.
        public static bool IsOurs(string path)
        {
            try
            {
                // An ordinal, case-sensitive match of the file's ProductName; any error reading
                // version info counts as not ours.
                return File.Exists(path) &&
                       FileVersionInfo.GetVersionInfo(path).ProductName == Product.Name;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns bare file names, not paths; callers combine them with System32 again.
        /// </summary>
        public static List<string> RetiredPresent()
        {
            return Product.RetiredScrs
                .Where(n => IsOurs(Path.Combine(Product.System32, n)))
                .ToList();
        }

        // Screensavers of this product that are running from the system directory.
        public static List<string> RunningSavers()
        {
            // Returns display text of each matching process, not paths; callers only test the
            // count and show the text.
            var hits = new List<string>();
            // The trailing backslash stops the prefix test from matching a sibling folder whose
            // name merely begins the same way.
            string dir = Product.System32.TrimEnd('\\') + "\\";
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    string name = p.ProcessName.ToLowerInvariant();
                    // Handles process names reported with or without the .scr extension.
                    if (name.EndsWith(".scr")) name = name.Substring(0, name.Length - 4);
                    bool ours = name == "cyberscreensaver" || name == "cyberoscilloscope" ||
                                name == "cyberclock" || name == "cyberlivenetwork" ||
                                name == "cybernetwork" || (name.StartsWith("cyber") && name.Contains("~"));
                    if (!ours) continue;
                    // A screensaver launched from the system directory is ours; one
                    // launched from elsewhere is somebody testing, and is left alone.
                    string path = null;
                    // Reading MainModule can throw for processes this one cannot inspect; the path
                    // then stays null and the process is counted as ours.
                    try { path = p.MainModule.FileName; } catch { }
                    if (path != null && !path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) continue;
                    hits.Add(p.ProcessName + " (process " + p.Id + ")");
                }
                catch { }
                finally { p.Dispose(); }
            }
            return hits;
        }

        // ---- planning ---------------------------------------------------

        // Spoken and printed before anything is done, so nobody has to read the
        // log to learn what setup is about to change.
        public static List<string> InstallPlan()
        {
            var lines = new List<string>();
            // Existing files to keep and replace: the current screensaver, and a
            // retiring work's only if one is there.
            var held = new List<string>();
            foreach (string n in Product.ScrNames)
                if (File.Exists(Path.Combine(Product.System32, n))) held.Add(n);
            List<string> retired = RetiredPresent();
            held.AddRange(retired);

            lines.Add("1. Copy the existing files to " + Product.PreviousDir + ":");
            // With no existing files, step one still appears, so the numbering is the same on a
            // clean machine.
            if (held.Count == 0) lines.Add("     none present - nothing to copy");
            foreach (string h in held)
                lines.Add("     " + Path.Combine(Product.System32, h));
            lines.Add("   If they cannot be copied, setup stops here without changing anything.");

            lines.Add("2. Write the screensaver to " + Product.System32 + ":");
            foreach (string n in Product.ScrNames)
                lines.Add("     " + n + (File.Exists(Path.Combine(Product.System32, n))
                    ? "   (replaces the existing file)" : "   (new)"));
            if (retired.Count > 0)
            {
                lines.Add("   and remove the separate entries an earlier version added - every effect is now inside CyberScreenSaver:");
                foreach (string r in retired) lines.Add("     " + r);
                lines.Add("   If Windows was set to one of them, choose CyberScreenSaver again in Screen Saver Settings.");
            }

            lines.Add("3. Write " + Product.ProgramDir + ":");
            lines.Add("     README.txt, LICENSE.txt, CyberScreenSaver-Manual.html, CyberScreenSaver-Uninstall.exe");

            lines.Add("4. Add \"" + Product.Name + " " + Product.Version +
                "\" to Windows' list of installed apps.");
            lines.Add("5. Check every file written against this setup program's copy (SHA-256).");
            lines.Add("");
            // SetupLog.FilePath is null until the log is opened, so the plan then shows the folder
            // with a placeholder file name.
            lines.Add("Log: " + (SetupLog.FilePath ?? Product.LogDir + @"\setup-(date and time).log"));
            lines.Add("Not changed: which screensaver Windows uses, and each user's effect choices.");
            return lines;
        }

        /// <summary>
        /// Lists only screensaver files that IsOurs accepts, matching what Remove will actually
        /// delete.
        /// </summary>
        public static List<string> RemovePlan()
        {
            var lines = new List<string>();
            lines.Add("Removed:");
            foreach (string n in Product.ScrNames.Concat(Product.RetiredScrs))
            {
                string f = Path.Combine(Product.System32, n);
                if (IsOurs(f)) lines.Add("     " + f);
            }
            lines.Add("     " + Product.ProgramDir + "  (README, LICENSE, manual, uninstaller)");
            lines.Add("     " + Product.PreviousDir + "  (copies of earlier versions kept by setup)");
            lines.Add("     the \"" + Product.Name + "\" entry in Windows' list of installed apps");
            lines.Add("");
            lines.Add("Left in place (delete them yourself if you want them gone):");
            lines.Add("     " + Product.LogDir + "  (logs, including this removal's)");
            lines.Add("     HKEY_CURRENT_USER\\Software\\CyberScreenSaver  (each user's effect choices)");
            lines.Add("     %LOCALAPPDATA%\\EvsaVik\\CyberScreenSaver  (War map's downloaded files, per user)");
            lines.Add("Windows' screensaver choice is not changed; if it was " + Product.Name +
                ", Windows shows none.");
            return lines;
        }

        // ---- change the machine ------------------------------------------

        public static string Install()
        {
            // Set before any check, so even an early return counts as having started.
            ChangesStarted = true;
            byte[] payload = Payload.Get("payload.scr");
            if (payload == null) return "this setup program does not contain the screensaver (payload.scr is missing)";
            // Kept for the check after writing, which compares each written screensaver against
            // this value.
            string expected = Sha256(payload);
            SetupLog.Write("screensaver payload " + payload.Length + " bytes, SHA-256 " + expected);

            // Refuses to overwrite a screensaver that is in use; nothing has been written yet.
            List<string> running = RunningSavers();
            if (running.Count > 0)
                return "the screensaver is running (" + string.Join(", ", running) +
                    "). Close Screen Saver Settings and try again.";

            // ---- copy the earlier files aside first ---------------------
            // Any failure here stops setup with nothing changed: the screensaver
            // is never touched until every existing file is known to be kept.
            var previous = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Existing current screensavers are backed up whatever their product name; retired
            // ones only when IsOurs accepts them.
            List<string> held = Product.ScrNames
                .Select(n => Path.Combine(Product.System32, n))
                .Where(File.Exists)
                .ToList();
            List<string> retired = RetiredPresent().Select(n => Path.Combine(Product.System32, n)).ToList();
            held.AddRange(retired);
            try
            {
                // The backup folder is created only when there is something to put in it.
                if (held.Count > 0) Directory.CreateDirectory(Product.PreviousDir);
                foreach (string target in held)
                {
                    string copy = Path.Combine(Product.PreviousDir, Path.GetFileName(target));
                    File.Copy(target, copy, true);
                    // Each copy is hashed against its source; a mismatch throws into the catch
                    // below, which reports that nothing was changed.
                    if (Sha256File(copy) != Sha256File(target))
                        throw new IOException("the copy of " + target + " does not match the original");
                    // Keyed by full target path without regard to case; the rollback uses it to
                    // decide between restoring and deleting.
                    previous[target] = copy;
                    SetupLog.Write("copied " + target + " to " + copy);
                }
                // Logged only after the loop, so the log states explicitly that the empty case was
                // reached.
                if (held.Count == 0) SetupLog.Write("no earlier files to copy");
            }
            catch (Exception e)
            {
                SetupLog.Write("STOPPED: could not copy the existing files: " + e.Message + ". Nothing was changed.");
                return "the existing files could not be copied to " + Product.PreviousDir + " (" + e.Message + "). Nothing was changed.";
            }

            // ---- write the files: screensaver first ---------------------
            var written = new List<string>();      // screensavers written or being written
            var changed = new List<string>();      // retired screensavers removed, for rollback
            // Records that the registry key may exist, so a failure message can say the entry was
            // left in place.
            bool registered = false;
            try
            {
                foreach (string n in Product.ScrNames)
                {
                    string target = Path.Combine(Product.System32, n);
                    // Listed before the write, because a write that fails may already have
                    // deleted the existing file, which the rollback must then restore.
                    written.Add(target);
                    // Writes through a temporary file, so a failure may leave the target deleted;
                    // it was listed just before for that reason.
                    WriteReplacing(target, payload);
                    SetupLog.Write("wrote " + target);
                }
                // Retired screensavers are deleted only after the new screensaver is in place, and
                // each is recorded so the rollback can copy it back.
                foreach (string r in retired)
                {
                    File.Delete(r);
                    changed.Add(r);
                    SetupLog.Write("removed " + r + " (a separate entry from an earlier version)");
                }

                Directory.CreateDirectory(Product.ProgramDir);
                foreach (string doc in Product.Docs)
                {
                    byte[] text = Payload.Get(doc);
                    // A document missing from the setup program aborts the whole install and
                    // triggers the rollback.
                    if (text == null) throw new IOException(doc + " is missing from this setup program");
                    WriteReplacing(Path.Combine(Product.ProgramDir, doc), text);
                    SetupLog.Write("wrote " + Path.Combine(Product.ProgramDir, doc));
                }

                // When the uninstaller itself is running, the paths are equal and the copy is
                // skipped, since a program cannot overwrite its own running file.
                string self = Assembly.GetExecutingAssembly().Location;
                if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(Product.Uninstaller),
                                   StringComparison.OrdinalIgnoreCase))
                {
                    WriteReplacing(Product.Uninstaller, File.ReadAllBytes(self));
                    SetupLog.Write("wrote " + Product.Uninstaller);
                }

                long sizeKb = 0;
                // Each file is rounded down separately: a 1500-byte file adds 1 and a 900-byte
                // file adds 0.
                foreach (string file in Directory.GetFiles(Product.ProgramDir)) sizeKb += new FileInfo(file).Length / 1024;
                // The screensavers live in System32, not the program folder, so the payload size
                // is added once per screensaver name.
                sizeKb += (payload.Length / 1024) * Product.ScrNames.Length;

                using (RegistryKey root = Product.UninstallRoot())
                using (RegistryKey key = root.CreateSubKey(Product.UninstallKeyPath))
                {
                    // Set as soon as the key exists, before its values, so a failure while writing
                    // them still counts as registered.
                    registered = true;
                    key.SetValue("DisplayName", Product.Name);
                    key.SetValue("DisplayVersion", Product.Version);
                    key.SetValue("Publisher", Product.Publisher);
                    key.SetValue("InstallLocation", Product.ProgramDir);
                    key.SetValue("DisplayIcon", Product.Uninstaller);
                    key.SetValue("UninstallString", "\"" + Product.Uninstaller + "\" /uninstall");
                    key.SetValue("URLInfoAbout", "https://norlenor.com");
                    key.SetValue("HelpLink", "mailto:support@norlenor.com");
                    key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // Clamped so a total above the DWORD range cannot overflow the cast.
                    key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
                }
                SetupLog.Write("added the installed-apps entry " + Product.UninstallKeyShown);

                // ---- the evidence: every screensaver file matches, docs match, the
                // uninstaller is present, and Windows' own list can be read back ----
                foreach (string target in written)
                {
                    // Any mismatch throws into the rollback below, even though every file has
                    // already been written.
                    string actual = Sha256File(target);
                    if (actual != expected)
                        throw new IOException(target + " does not match the payload after writing (SHA-256 " + actual + ")");
                }
                SetupLog.Write("checked " + written.Count + " screensaver files: all match SHA-256 " + expected);

                foreach (string doc in Product.Docs)
                {
                    string target = Path.Combine(Product.ProgramDir, doc);
                    // Compared against a fresh read of the embedded resource, not against the
                    // bytes written earlier.
                    if (Sha256File(target) != Sha256(Payload.Get(doc)))
                        throw new IOException(target + " does not match after writing");
                }
                if (!File.Exists(Product.Uninstaller))
                    throw new IOException(Product.Uninstaller + " is missing after writing");
                // The entry is reopened and its version read back, confirming the 64-bit view
                // really holds it.
                using (RegistryKey root = Product.UninstallRoot())
                using (RegistryKey key = root.OpenSubKey(Product.UninstallKeyPath))
                    if (key == null || key.GetValue("DisplayVersion") as string != Product.Version)
                        throw new IOException("the installed-apps entry did not read back");
                SetupLog.Write("checked the program folder and the installed-apps entry");
                SetupLog.Write("INSTALLED " + Product.Name + " " + Product.Version);
                // Null means success; every other return value is a message for the user.
                return null;
            }
            catch (Exception e)
            {
                // Partial work is put back: every screensaver setup wrote is
                // replaced or removed, and the removed ones are copied back from
                // what this run kept.
                SetupLog.Write("FAILED: " + e.Message);
                SetupLog.Write("putting the earlier state back:");
                // A target with a backup is restored from it; one without a backup was new and is
                // deleted.
                foreach (string target in written)
                {
                    try
                    {
                        string copy;
                        if (previous.TryGetValue(target, out copy))
                        {
                            File.Copy(copy, target, true);
                            SetupLog.Write("  restored " + target);
                        }
                        else
                        {
                            File.Delete(target);
                            SetupLog.Write("  removed " + target + " (it was new)");
                        }
                    }
                    catch (Exception e2) { SetupLog.Write("  COULD NOT restore " + target + ": " + e2.Message + " - the earlier copy is in " + Product.PreviousDir); }
                }
                foreach (string target in changed)
                {
                    // Every entry in changed came from the retired list, which was backed up, so
                    // the lookup finds a copy.
                    try { File.Copy(previous[target], target, true); SetupLog.Write("  restored " + target); }
                    catch (Exception e2) { SetupLog.Write("  COULD NOT restore " + target + ": " + e2.Message + " - the earlier copy is in " + Product.PreviousDir); }
                }
                // The registry entry is not removed, so the uninstaller stays reachable for
                // whatever files remain.
                if (registered) SetupLog.Write("  the installed-apps entry was left in place so the files can still be removed from Settings > Apps");
                // Returns the original failure; restore problems appear only in the log.
                return e.Message + ". The earlier files were put back as listed in the log.";
            }
        }

        /// <summary>
        /// Keeps going past individual failures and collects them, so one locked file does not stop
        /// the rest of the removal.
        /// </summary>
        public static string Remove()
        {
            // Set before the running check, like Install.
            ChangesStarted = true;
            List<string> running = RunningSavers();
            if (running.Count > 0)
                return "the screensaver is running (" + string.Join(", ", running) +
                    "). Close Screen Saver Settings and try again.";

            var failures = new List<string>();
            // Current and retired names are treated alike; existing files that fail IsOurs are
            // logged and left.
            foreach (string n in Product.ScrNames.Concat(Product.RetiredScrs))
            {
                string f = Path.Combine(Product.System32, n);
                if (!File.Exists(f)) continue;
                if (!IsOurs(f)) { SetupLog.Write("left " + f + " - it is not a file of this product"); continue; }
                try { File.Delete(f); SetupLog.Write("removed " + f); }
                catch (Exception e) { failures.Add(f); SetupLog.Write("COULD NOT remove " + f + ": " + e.Message); }
            }

            string self = Assembly.GetExecutingAssembly().Location;
            // Compares folders, not files: true when this process runs from inside the program
            // folder, as it does when launched from Settings.
            bool runningFromProgramDir = string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(self)),
                Path.GetFullPath(Product.ProgramDir), StringComparison.OrdinalIgnoreCase);

            // Everything of ours in the program folder except the file that is
            // running - a running program cannot delete itself.
            if (Directory.Exists(Product.ProgramDir))
            {
                foreach (string file in Directory.GetFiles(Product.ProgramDir))
                {
                    // Skips only the running executable itself; every other file in the folder is
                    // deleted whatever its name.
                    if (runningFromProgramDir && string.Equals(Path.GetFullPath(file), Path.GetFullPath(self),
                                                               StringComparison.OrdinalIgnoreCase)) continue;
                    try { File.Delete(file); SetupLog.Write("removed " + file); }
                    catch (Exception e) { failures.Add(file); SetupLog.Write("COULD NOT remove " + file + ": " + e.Message); }
                }
            }
            if (Directory.Exists(Product.PreviousDir))
            {
                // Deleted recursively, removing every backup Install made.
                try { Directory.Delete(Product.PreviousDir, true); SetupLog.Write("removed " + Product.PreviousDir); }
                catch (Exception e) { failures.Add(Product.PreviousDir); SetupLog.Write("COULD NOT remove " + Product.PreviousDir + ": " + e.Message); }
            }

            try
            {
                // The false argument makes a missing key no error, so running removal twice does
                // not fail here.
                using (RegistryKey root = Product.UninstallRoot())
                    root.DeleteSubKeyTree(Product.UninstallKeyPath, false);
                SetupLog.Write("removed the installed-apps entry");
            }
            catch (Exception e) { failures.Add("installed-apps entry"); SetupLog.Write("COULD NOT remove the installed-apps entry: " + e.Message); }

            // The uninstaller and the empty program folder cannot remove themselves
            // while this process is running. A short-lived command line waits for
            // this process to close, then removes the rest. It removes nothing but
            // files "del /f" names and "rmdir" of directories that are empty.
            if (runningFromProgramDir)
            {
                // The local ping waits a few seconds for this process to exit; rmdir without /s
                // fails on a folder that is not empty, so only empty folders go.
                string cleanup = "/c ping 127.0.0.1 -n 4 >nul & del /f /q \"" + self + "\" & " +
                                 "rmdir \"" + Product.ProgramDir + "\" & rmdir \"" + Product.VendorDir + "\"";
                try
                {
                    Process h = Process.Start(new ProcessStartInfo(
                        Path.Combine(Product.System32, "cmd.exe"), cleanup)
                    { CreateNoWindow = true, UseShellExecute = false });
                    h.Dispose();
                    SetupLog.Write("the uninstaller and its empty folder are removed a few seconds after this window closes");
                }
                catch (Exception e) { SetupLog.Write("COULD NOT schedule removal of " + self + ": " + e.Message); }
            }
            else
            {
                // Non-recursive deletes fail on folders that still hold files; such failures are
                // ignored and not added to failures.
                try { if (Directory.Exists(Product.ProgramDir)) Directory.Delete(Product.ProgramDir, false); } catch { }
                // The vendor folder is deleted only when nothing at all remains in it.
                try { if (Directory.Exists(Product.VendorDir) && !Directory.EnumerateFileSystemEntries(Product.VendorDir).Any()) Directory.Delete(Product.VendorDir, false); } catch { }
            }

            // REMOVED is logged only when every item went; otherwise the caller receives the list.
            if (failures.Count > 0) return "these could not be removed: " + string.Join("; ", failures);
            SetupLog.Write("REMOVED " + Product.Name);
            return null;
        }

        // Write to a temporary name in the same folder and move it into place, so
        // nobody ever sees a file that is only half written.
        private static void WriteReplacing(string target, byte[] data)
        {
            // The temporary name sits beside the target, so the move stays within one folder.
            string temp = target + ".new";
            try
            {
                File.WriteAllBytes(temp, data);
                // File.Move throws when the destination exists, so the old file is deleted first;
                // between the two calls the target is briefly missing.
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
            }
            finally
            {
                // Removes a leftover temporary file after any failure; errors here are ignored so
                // the original exception propagates.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            }
        }
    }
}
