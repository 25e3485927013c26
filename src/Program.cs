using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;

/// <summary>
/// Trade Routes Online installer.
///
/// One small program that does the whole job itself: nothing has to be installed
/// first, and nothing must be left running. It downloads the version the server
/// is currently publishing, checks it (size + SHA-256), unpacks it, puts shortcuts
/// on the desktop and in the Start Menu, and registers an uninstaller.
///
///   TRO_Installer.exe                  install / update / repair (with a window)
///   TRO_Installer.exe /silent          same, without a window (for scripts)
///   TRO_Installer.exe /uninstall       remove the game; /silent makes it unattended
///   TRO_Installer.exe /dir="C:\path"   install somewhere else (silent use)
///   TRO_Installer.exe /manifest=URL    take the version list from this address instead
/// </summary>
internal static class Program
{
    public const string AppName = "Trade Routes Online";
    public const string RegKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TradeRoutesOnline";

    [STAThread]
    static int Main(string[] args)
    {
        // the server is https only - make sure modern TLS is used
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        string manifestUrl = Config.ManifestUrl;
        string dir = null;            // install location (no particular one = recommended)
        bool uninstall = false;       // run the uninstaller
        bool silent = false;          // no window: for scripts / tasks
        bool auto = false;            // came from the game itself: finish the update automatically

        foreach (string a in args)
        {
            if (a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)) uninstall = true;
            else if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase)) silent = true;
            else if (a.Equals("/auto", StringComparison.OrdinalIgnoreCase)) auto = true;
            else if (a.StartsWith("/manifest=", StringComparison.OrdinalIgnoreCase)) manifestUrl = a.Substring(10);
            else if (a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)) dir = a.Substring(5).Trim('"');
        }

        // where the game lives when the person did not choose
        if (dir == null)
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               @"Programs\Trade Routes Online");

        if (uninstall) return Uninstaller.Run(silent);

        // The installer itself lives in the game folder too, so an update from the
        // game has to be done by a copy of it living somewhere else, or the program
        // tries to replace itself while it is running.
        try
        {
            string me = Assembly.GetExecutingAssembly().Location;
            string myDir = Path.GetFullPath(Path.GetDirectoryName(me)).TrimEnd('\\');
            string targetDir = Path.GetFullPath(dir).TrimEnd('\\');
            // Both paths are made absolute and stripped of any trailing backslash so that
            // "C:\Games\" and "C:\Games" count as the same folder.
            if (myDir.Equals(targetDir, StringComparison.OrdinalIgnoreCase))
            {
                string tmp = Path.Combine(Path.GetTempPath(), "TRO_Installer");
                Directory.CreateDirectory(tmp);
                string copy = Path.Combine(tmp, "TRO_Installer_update.exe");
                File.Copy(me, copy, true);
                var a = new List<string>();
                // Every argument is quoted again, and the install folder is passed as an absolute
                // path, so the copy in the temp folder does not fall back to the default folder or
                // split a path at its spaces.
                foreach (string x in args) if (!x.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)) a.Add("\"" + x + "\"");
                a.Add("\"/dir=" + targetDir + "\"");
                // The copy is started and this process returns at once, so the exe inside the game
                // folder is no longer running when the folder is replaced.
                Process.Start(new ProcessStartInfo(copy, string.Join(" ", a.ToArray())) { UseShellExecute = false });
                return 0;
            }
        }
        catch { /* fall through and try in place */ }

        if (silent) return new Installer(manifestUrl, dir, null).RunSilent();

        RunWindow(manifestUrl, dir, auto);
        return 0;
    }

    [STAThread]
    static void RunWindow(string manifestUrl, string dir, bool auto)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new InstallerForm(manifestUrl, dir, auto));
    }
}

/// <summary>One entry of the release notes in latest.json.</summary>
internal class ReleaseNote
{
    public string version;
    public string date;
    public string[] items;
}

/// <summary>What latest.json looks like (names are what the JSON uses).</summary>
internal class Manifest
{
    public string version;
    public string file;
    public string sha256;
    public string exe;
    public string notes;
    public long size;
    public long unpacked_size;
    public ReleaseNote[] release_notes;
}

/// <summary>
/// Does the actual work. The window and the silent run are just two ways of
/// driving it; this class never touches a control, so it runs the same either way.
/// Progress is reported by calling back.
/// </summary>
internal class Installer
{
    private readonly string manifestUrl;
    private readonly string dir;
    private readonly Report report;

    /// <summary>latest.json, filled in by LoadManifest().</summary>
    public Manifest M;
    /// <summary>Where the zip itself is, filled in by LoadManifest().</summary>
    public string FileUrl;
    /// <summary>Set from the window to stop the download/install between files.</summary>
    public volatile bool Cancel;

    public delegate void Report(string status, string detail, double fraction);

    public Installer(string manifestUrl, string dir, Report report)
    {
        this.manifestUrl = manifestUrl;
        this.dir = dir;
        this.report = report;
    }

    public string Dir { get { return dir; } }

    // ------------------------------------------------------------------
    // progress
    // ------------------------------------------------------------------

    private static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "TRO_Installer");
        Directory.CreateDirectory(d);
        return d;
    }

    private void Say(string status, string detail, double f)
    {
        // With no callback, which is the silent run, progress goes to install.log; a negative
        // fraction leaves out the percentage.
        if (report != null) report(status, detail, f);
        else File.AppendAllText(Path.Combine(TempDir(), "install.log"),
            DateTime.Now.ToString("HH:mm:ss") + " " + status + " " + detail +
            " " + (f >= 0 ? (f * 100).ToString("0") + "%" : "") + "\r\n");
    }

    public static string Size(double bytes)
    {
        // Decimal units are used, e.g. 1,500,000,000 bytes shows as "1.50 GB" and 2,500,000 shows
        // as "2.5 MB".
        if (bytes >= 1e9) return (bytes / 1e9).ToString("0.00") + " GB";
        return (bytes / 1e6).ToString("0.0") + " MB";
    }

    /// <summary>
    /// How long is left, roughly - rounded so it stays still instead of shouting a
    /// different number every time the speed wobbles.
    /// </summary>
    public static string Eta(double secs)
    {
        if (secs < 0 || double.IsInfinity(secs) || double.IsNaN(secs)) return "working it out...";
        // Rounding up means the last fraction of a second shows as 1 s and not 0 s, e.g. 61.2 s
        // shows as "1 min 02 s".
        int s = (int)Math.Ceiling(secs);
        if (s < 60) return s + " s";
        if (s < 3600) return (s / 60) + " min " + (s % 60).ToString("00") + " s";
        // Above an hour seconds are dropped, e.g. 3725 s shows as "1 h 2 min".
        return (s / 3600) + " h " + ((s % 3600) / 60) + " min";
    }

    // ------------------------------------------------------------------
    // steps
    // ------------------------------------------------------------------

    /// <summary>Ask the server what it currently publishes.</summary>
    public void LoadManifest()
    {
        string json;
        using (var web = new WebClient())
        {
            web.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            web.Encoding = Encoding.UTF8;
            json = web.DownloadString(manifestUrl);
        }
        M = new JavaScriptSerializer().Deserialize<Manifest>(json);
        // A manifest without a file name is rejected here, because Install builds every path from
        // it.
        if (M == null || string.IsNullOrEmpty(M.file))
            throw new Exception("The download information on the server is not readable.");
        // A relative "file" value is resolved against the manifest's own address; an absolute URL
        // is taken as it is.
        FileUrl = new Uri(new Uri(manifestUrl), M.file).ToString();
    }

    /// <summary>What version is already in the chosen folder, or null if there is not a game there.</summary>
    public string InstalledVersion()
    {
        try
        {
            string v = Path.Combine(dir, "version.txt");
            // Before the manifest is loaded the default exe name is used.
            string exe = Path.Combine(dir, M != null ? M.exe : "TradeRoutesOnline.exe");
            // Both version.txt and the game exe have to be present; a leftover version.txt alone
            // does not count as an installed game.
            return (File.Exists(v) && File.Exists(exe)) ? File.ReadAllText(v).Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>Free space on the drive we are about to write to, or long.MaxValue if unknown.</summary>
    public long FreeSpace()
    {
        // The path is made absolute first, because a relative folder has no drive root to ask
        // about.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace; }
        catch { return long.MaxValue; }   // unknown - do not block the install over it
    }

    /// <summary>
    /// Download, check, unpack, and tell Windows about it.
    /// Returns the path of the game's exe. Throws with a plain message if anything goes wrong.
    /// </summary>
    public string Install()
    {
        string part = Path.Combine(TempDir(), Path.GetFileName(M.file) + ".part");
        Download(part);

        Say("Checking the download...", "Making sure every byte arrived safely", -1);
        string got = Sha256(part);
        // Sha256 returns lowercase hex, and the comparison ignores case so an uppercase value in
        // the manifest still matches.
        if (!string.Equals(got, M.sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A part file that fails the checksum is deleted, so the next run downloads it again
            // instead of resuming damaged bytes.
            try { File.Delete(part); } catch { }
            throw new Exception("The downloaded file is damaged (it did not match its checksum). " +
                                "Please run the installer again.");
        }

        Unpack(part);
        try { File.Delete(part); } catch { }

        string exe = Path.Combine(dir, M.exe);
        // remember which version this folder now holds - this is what makes the next
        // run able to say "already up to date" without downloading anything
        File.WriteAllText(Path.Combine(dir, "version.txt"), M.version);
        // The uninstall entry and the uninstall shortcut both point at this copy inside the game
        // folder.
        try { File.Copy(Assembly.GetExecutingAssembly().Location, Path.Combine(dir, "TRO_Installer.exe"), true); }
        catch { }                       // non-fatal: only needed for uninstalling

        Shortcuts(exe);
        Register();
        Say("Installed", "Version " + M.version + " is ready to play.", 1);
        return exe;
    }

    // ---- download (retries and resumes) --------------------------

    private void Download(string part)
    {
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A part file longer than the published size cannot be a prefix of it, so resuming from it
        // would never produce a matching file.
        if (have > M.size) { File.Delete(part); have = 0; }     // ours is bigger than the file: start over

        // When the part file already has exactly the published size, no request is made and the
        // checksum decides whether it is usable.
        if (have < M.size)
        {
            var req = (HttpWebRequest)WebRequest.Create(FileUrl);
            req.AllowAutoRedirect = true;       // the file may be served from another address
            req.UserAgent = "TRO-Installer";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            if (have > 0) req.AddRange(have);   // pick up where a broken connection stopped

            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                // 206 = "here is the rest"; anything else means we get the whole file again
                bool resumed = (have > 0 && resp.StatusCode == HttpStatusCode.PartialContent);
                // A server that ignores the Range header answers 200 with the whole file, so the
                // byte count restarts at zero and the part file is overwritten rather than
                // appended to.
                if (!resumed) have = 0;

                using (var src = resp.GetResponseStream())
                using (var dst = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    byte[] buf = new byte[81920];
                    long done = have;
                    var clock = Stopwatch.StartNew();
                    double lastT = 0, lastDone = done, speed = 0;
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Cancel is only seen between reads, and the part file is kept, so the
                        // next run resumes from what was written.
                        if (Cancel) throw new OperationCanceledException();
                        dst.Write(buf, 0, n);
                        done += n;

                        double now = clock.Elapsed.TotalSeconds;
                        // Readings are taken at most every half second, so the speed is measured
                        // over at least that long and the callback is not flooded.
                        if (now - lastT >= 0.5)     // smooth it - an instant reading is only a guess
                        {
                            double s = (done - lastDone) / (now - lastT);
                            // The first reading is taken as it is; after that each new one counts
                            // for a fifth, e.g. 10 MB/s followed by a 5 MB/s reading gives 10*0.8
                            // + 5*0.2 = 9 MB/s.
                            speed = speed <= 0 ? s : (speed * 0.8 + s * 0.2);
                            lastT = now; lastDone = done;
                            Say("Downloading the game...",
                                Size(done) + " of " + Size(M.size) + "  (" + (100.0 * done / M.size).ToString("0") + "%)   " +
                                Size(speed) + "/s   about " + Eta(speed > 0 ? (M.size - done) / speed : -1) + " left",
                                (double)done / M.size);
                        }
                    }
                }
            }
        }

        // This size check runs whether or not anything was downloaded, so a stream that ends early
        // is reported here and not as a checksum mismatch.
        if (new FileInfo(part).Length != M.size)
            throw new Exception("The download stopped early. Check your internet connection and run the installer again; " +
                                "it carries on where it stopped.");
    }

    private static string Sha256(string path)
    {
        using (var sha = SHA256.Create())
        using (var f = File.OpenRead(path))
        {
            byte[] h = sha.ComputeHash(f);
            var sb = new StringBuilder();
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // ---- unpacking -----------------------------------------------

    /// <summary>
    /// Unpack into a staging folder and only swap it in when everything has
    /// arrived, so a half-finished install can never be left behind for the
    /// game to start from.
    /// </summary>
    private void Unpack(string zip)
    {
        string stage = dir + ".new";
        string old = dir + ".old";
        // Both side folders are deleted before unpacking, so Directory.Move further down never
        // finds its destination already there.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);          // left over from a crash
        if (Directory.Exists(old)) Directory.Delete(old, true);

        using (var z = System.IO.Compression.ZipFile.OpenRead(zip))
        {
            int total = z.Entries.Count, done = 0;
            foreach (var e in z.Entries)
            {
                if (Cancel) throw new OperationCanceledException();

                // never let a file escape the staging folder
                string target = Path.GetFullPath(Path.Combine(stage, e.FullName));
                // The full path is compared with the staging folder, so an entry name that climbs
                // out with ".." is skipped instead of written elsewhere.
                if (!target.StartsWith(Path.GetFullPath(stage), StringComparison.OrdinalIgnoreCase)) continue;

                // Zip entries ending in "/" are folders with no data; they are created so that
                // empty folders survive.
                if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(target); }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    e.ExtractToFile(target, true);
                }
                done++;
                // Progress is reported every 25 files and always for the last one, so the bar
                // always ends at 100%.
                if (done % 25 == 0 || done == total)
                    Say("Installing the files...", done + " of " + total + " files", (double)done / total);
            }
        }

        try
        {
            // The old folder is moved aside first; if a file in it is open this move throws and
            // the existing install is left untouched.
            if (Directory.Exists(dir)) Directory.Move(dir, old);
        }
        catch (IOException)
        {
            try { Directory.Delete(stage, true); } catch { }
            throw new Exception("Trade Routes Online is still running (or a file is in use). " +
                                "Close the game, then run the installer again.");
        }
        // The staged copy is moved in only after the old folder is out of the way, so the folder
        // holds either the complete old files or the complete new ones.
        Directory.Move(stage, dir);
        // Failing to delete the old copy is ignored, because the new install is already in place
        // and the next run clears it.
        if (Directory.Exists(old)) { try { Directory.Delete(old, true); } catch { } }
    }

    /// <summary>
    /// A real Windows shortcut (.lnk), made through WScript.Shell, which ships
    /// with every Windows, so there is nothing extra to install.
    /// </summary>
    private static void MakeLink(string path, string target, string workDir, string args = "")
    {
        // Returns quietly when the WScript.Shell class cannot be found; other COM errors are
        // thrown to the caller, which ignores them.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return;                       // nothing we can do; not worth failing over
        object shell = Activator.CreateInstance(t);
        object sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
        Type sct = sc.GetType();
        sct.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { target });
        sct.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { workDir });
        sct.InvokeMember("Arguments", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { args });
        sct.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "Trade Routes Online" });
        sct.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
    }

    private void Shortcuts(string exe)
    {
        try
        {
            MakeLink(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Trade Routes Online.lnk"), exe, dir);

            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Trade Routes Online");
            Directory.CreateDirectory(startMenu);
            MakeLink(Path.Combine(startMenu, "Trade Routes Online.lnk"), exe, dir);
            MakeLink(Path.Combine(startMenu, "Uninstall Trade Routes Online.lnk"),
                     Path.Combine(dir, "TRO_Installer.exe"), dir, "/uninstall");
        }
        catch { }   // a shortcut failing is not worth aborting a successful install
    }

    // ---- Add/Remove Programs ------------------------------------

    private void Register()
    {
        try
        {
            // The entry goes under the current user, so it is written without administrator
            // rights.
            using (var k = Registry.CurrentUser.CreateSubKey(Program.RegKey))
            {
                k.SetValue("DisplayName", "Trade Routes Online");
                k.SetValue("DisplayVersion", M.version);
                k.SetValue("Publisher", "Example Game Studio");
                k.SetValue("InstallLocation", dir);
                k.SetValue("UninstallString", "\"" + Path.Combine(dir, "TRO_Installer.exe") + "\" /uninstall");
                // EstimatedSize is in kilobytes, e.g. an unpacked_size of 2,147,483,648 bytes is
                // stored as 2,097,152.
                k.SetValue("EstimatedSize", (int)(M.unpacked_size / 1024));
                k.SetValue("NoModify", 1);
                k.SetValue("NoRepair", 1);
            }
        }
        catch { }   // without this the game still runs, it just cannot be uninstalled from Windows
    }

    // ------------------------------------------------------------------
    // no-window run (for unattended use)
    // ------------------------------------------------------------------

    public int RunSilent()
    {
        try
        {
            Say("Contacting the server", manifestUrl, -1);
            LoadManifest();
            string have = InstalledVersion();
            // Equal version strings mean nothing is downloaded; any other difference, older or
            // newer, reinstalls.
            if (have == M.version)
            {
                Say("Already up to date", M.version, 1);     // nothing to download
                return 0;
            }
            Install();
            return 0;
        }
        catch (Exception ex)
        {
            // Without a window this line goes to install.log in the temp folder, and exit code 1
            // tells the calling script it failed.
            Say("FAILED", ex.Message, -1);
            return 1;
        }
    }
}

/// <summary>
/// Removes the game: shortcuts, the folder itself (by a small detached command, because
/// a program cannot delete the folder it is running from), and the Windows entry.
/// </summary>
internal static class Uninstaller
{
    public static int Run(bool silent)
    {
        string dir = null;
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Program.RegKey))
                if (k != null) dir = k.GetValue("InstallLocation") as string;
        }
        catch { }
        // Without a registry entry the folder this exe runs from is taken as the install folder,
        // but only when the game is installed there, so a folder it was merely downloaded to stays.
        if (dir == null)
        {
            string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (new Installer(null, here, null).InstalledVersion() != null) dir = here;
        }

        if (!silent && System.Windows.Forms.MessageBox.Show(
                "Remove Trade Routes Online from this computer?\n\nYour account and characters are kept on the server.",
                "Uninstall", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
            != System.Windows.Forms.DialogResult.Yes)
            return 0;

        // Each step is tried on its own, so one missing shortcut or key does not stop the others
        // from being removed.
        try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Trade Routes Online.lnk")); } catch { }
        try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Trade Routes Online"), true); } catch { }
        try { Registry.CurrentUser.DeleteSubKey(Program.RegKey, false); } catch { }

        // take the folder out once this process has gone; the folder is handed over
        // in an environment variable so its text is never parsed as part of the command
        var psi = new ProcessStartInfo("cmd.exe",
            "/v:on /c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"!TRO_UNINSTALL_DIR!\"")
        { CreateNoWindow = true, UseShellExecute = false };
        psi.EnvironmentVariables["TRO_UNINSTALL_DIR"] = dir;
        if (dir != null) Process.Start(psi);

        if (!silent) System.Windows.Forms.MessageBox.Show("Trade Routes Online was removed.", "Uninstall");
        return 0;
    }
}
