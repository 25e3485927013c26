/*
 * Runs the installer exe as a child process through the Here helpers and checks what it leaves
 * behind: the unpacked game, its own copy in the game folder, version.txt, install.log in the
 * installer's temp folder and the per-user registry entry. Each test publishes its own release
 * folder on the local HTTP server and gets a clean install folder from Here.Fresh. Exit code 0
 * means success and 1 failure. Because Here.Fresh also empties the temp folder, a log read after a
 * run holds that run's lines and none from earlier tests.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

/// <summary>The installer run as a child process, the way scripts and the game run it.</summary>
public class CommandLineTests
{
    [Fact] // job 2
    public void SilentInstallUnpacksChecksAndRegisters()
    {
        string url = Here.Publish("silent", "1.0.0"), dir = Here.Fresh("silent");
        Assert.Equal(0, Here.Silent(url, dir));

        Assert.Equal("1.0.0", Here.Version(dir));
        Assert.True(File.Exists(Path.Combine(dir, "TradeRoutesOnline.exe")));
        // The installer copies itself into the game folder byte for byte, and the uninstall string
        // below points at that copy.
        Assert.Equal(File.ReadAllBytes(Here.Exe), File.ReadAllBytes(Path.Combine(dir, "TRO_Installer.exe")));
        Assert.Contains("Installed Version 1.0.0 is ready to play.", Here.Log());
        using (var k = Registry.CurrentUser.OpenSubKey(Program.RegKey))
        {
            Assert.Equal("Trade Routes Online", k.GetValue("DisplayName"));
            Assert.Equal("1.0.0", k.GetValue("DisplayVersion"));
            Assert.Equal(dir, k.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(dir, "TRO_Installer.exe") + "\" /uninstall", k.GetValue("UninstallString"));
            // The expected size is the game exe's length divided by 1024 with integer division, so
            // a 5,000-byte exe gives 4.
            Assert.Equal((int)(new FileInfo(Path.Combine(dir, "TradeRoutesOnline.exe")).Length / 1024), k.GetValue("EstimatedSize"));
        }
    }

    [Fact] // job 10
    public void PartFileIsResumedAndTheDownloadChecked()
    {
        // The part file lives in the installer's temp folder, named after the zip with .part
        // added.
        string url = Here.Publish("resume", "1.0.0"), part = Path.Combine(Here.Temp, "tro-1.0.0.zip.part");
        long size = new FileInfo(Path.Combine(Here.Www, "resume", "tro-1.0.0.zip")).Length;

        // Wrong bytes shorter than the file are resumed with Range, so the whole fails its checksum.
        string dir = Here.Fresh("resume");
        Directory.CreateDirectory(Here.Temp);
        // Half the size in zeros: only the rest is fetched with a Range request, so zeros plus the
        // real second half cannot match the published checksum, the run ends with 1, and the
        // damaged part is deleted.
        File.WriteAllBytes(part, new byte[size / 2]);
        Assert.Equal(1, Here.Silent(url, dir));
        Assert.Contains("FAILED The downloaded file is damaged", Here.Log());
        Assert.False(File.Exists(part));

        // A part longer than the file cannot be a start of it: the download starts over.
        File.WriteAllBytes(part, new byte[size + 10]);
        // The same folder is used again; a zero exit shows the oversized part was thrown away
        // rather than taken as a finished download.
        Assert.Equal(0, Here.Silent(url, dir));
        Assert.Equal("1.0.0", Here.Version(dir));

        // Emptying the temp folder here leaves no part from the runs above, so this download
        // starts from byte zero.
        dir = Here.Fresh("resume");
        // The manifest now claims one byte more than the server sends, so the stream ends short
        // and the early-stop message comes before any checksum.
        Here.Edit("resume", m => m["size"] = size + 1);
        Assert.Equal(1, Here.Silent(url, dir));
        Assert.Contains("FAILED The download stopped early.", Here.Log());
    }

    [Fact] // job 10
    public void FileMayLieElsewhereAndZipEntriesStayInTheFolder()
    {
        string url = Here.Publish("files", "1.0.0"), zip = Path.Combine(Here.Www, "files", "tro-1.0.0.zip");
        Directory.CreateDirectory(Path.Combine(Here.Www, "files", "builds"));
        File.Copy(zip, Path.Combine(Here.Www, "files", "builds", "tro-1.0.0.zip"));
        // The manifest's file field is tried once as a path relative to the manifest's folder and
        // once as a full address; both must install.
        foreach (string file in new[] { "builds/tro-1.0.0.zip", Here.Url("files") + "tro-1.0.0.zip" })
        {
            string dir = Here.Fresh("files");
            Here.Edit("files", m => m["file"] = file);
            Assert.Equal(0, Here.Silent(url, dir));
            Assert.Equal("1.0.0", Here.Version(dir));
        }

        // Adds an entry whose name climbs out of the unpack folder, written into the served zip
        // itself.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Update))
            using (var w = new StreamWriter(z.CreateEntry("../escaped.txt").Open())) w.Write("out");
        byte[] data = File.ReadAllBytes(zip);
        // The zip has changed, so size and lowercase hex sha256 are worked out again; the download
        // checks then pass and only the entry name is under test.
        Here.Edit("files", m => { m["file"] = "tro-1.0.0.zip"; m["size"] = data.Length;
            m["sha256"] = string.Concat(System.Security.Cryptography.SHA256.Create().ComputeHash(data).Select(b => b.ToString("x2"))); });
        string into = Here.Fresh("files");
        Assert.Equal(0, Here.Silent(url, into));
        Assert.True(File.Exists(Path.Combine(into, "TradeRoutesOnline.exe")));
        // The search covers the install folder's parent and everything under it, so the entry must
        // land nowhere near the game, yet the install still ends with 0.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(into), "escaped.txt", SearchOption.AllDirectories));
    }

    [Fact] // job 12
    public void UpdateFromTheGame()
    {
        // /auto: the window installs without a click.
        string url = Here.Publish("auto", "1.0.0"), dir = Here.Fresh("auto");
        // The third argument is auto, so Play becoming enabled without any click shows the window
        // installed by itself.
        using (var w = new Window(url, dir, true)) w.WaitFor(() => w.Enabled("Play"));
        Assert.Equal("1.0.0", Here.Version(dir));

        // Run from its own folder, the installer hands the work to a copy in the temp folder.
        Here.Publish("auto", "1.1.0");
        // Run from the game folder, the installer exits 0 and the update is done afterwards by
        // TRO_Installer_update.exe in the temp folder.
        Assert.Equal(0, Here.Run(Path.Combine(dir, "TRO_Installer.exe"), "/silent", "/manifest=" + url, "/dir=" + dir));
        Assert.True(File.Exists(Path.Combine(Here.Temp, "TRO_Installer_update.exe")));
        // version.txt is checked for first because Version throws while the file is missing during
        // the swap.
        Assert.True(Here.WaitUntil(() => File.Exists(Path.Combine(dir, "version.txt")) && Here.Version(dir) == "1.1.0"), "the copy did not update");
    }

    [Fact] // job 13
    public void UninstallRemovesEntryShortcutAndFolder()
    {
        string url = Here.Publish("uninstall", "1.0.0"), dir = Here.Fresh("uninstall");
        Assert.Equal(0, Here.Silent(url, dir));
        // An empty file under the shortcut's name is enough to see uninstall delete it.
        string desktop = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "Trade Routes Online.lnk");
        // The desktop folder may not exist under the test run's own HOME.
        Directory.CreateDirectory(Path.GetDirectoryName(desktop));
        File.WriteAllText(desktop, "");

        Assert.Equal(0, Here.Run(Path.Combine(dir, "TRO_Installer.exe"), "/uninstall", "/silent"));
        Assert.False(File.Exists(desktop));
        // OpenSubKey returns null once the key is gone.
        using (var k = Registry.CurrentUser.OpenSubKey(Program.RegKey)) Assert.Null(k);
        // The installer runs from inside this folder, so its removal is awaited after the exit
        // instead of checked at once.
        Assert.True(Here.WaitUntil(() => !Directory.Exists(dir)), "the folder is still there");

        // Without an entry, the folder the installer runs from is removed only when the game is in it.
        string downloads = Path.Combine(Path.GetTempPath(), "downloads");
        Directory.CreateDirectory(downloads);
        File.Copy(Here.Exe, Path.Combine(downloads, "TRO_Installer.exe"), true);
        // The registry entry was removed above and downloads holds no game exe, so this folder
        // must survive; the four-second sleep gives any delayed removal time to happen first.
        Assert.Equal(0, Here.Run(Path.Combine(downloads, "TRO_Installer.exe"), "/uninstall", "/silent"));
        Thread.Sleep(4000);
        Assert.True(File.Exists(Path.Combine(downloads, "TRO_Installer.exe")));
    }
}
