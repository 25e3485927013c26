/*
 * Opens InstallerForm through the Window helper on a UI thread of its own and drives it by control
 * text: it waits for buttons such as Install, Update or Play to become enabled, clicks them, reads
 * every control's text, and afterwards checks files and the registry. Each test publishes a
 * release on the local server and installs into a folder from Here.Fresh, some after a silent
 * install has set the starting state. Notes opens the release notes dialog and hands back its
 * text, closing it on the UI thread before the window goes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>The installer's window, its controls found by their text.</summary>
public class WindowTests
{
    [Fact] // job 1
    public void InstallFromTheWindow()
    {
        string url = Here.Publish("window", "1.0.0", "First release"), dir = Here.Fresh("window");
        using (var w = new Window(url, dir))
        {
            // Install becomes enabled only once the manifest has loaded and the space check has
            // passed.
            w.WaitFor(() => w.Enabled("Install"));
            string t = w.Texts();
            // The published release is tiny, so both sizes round to 0.0 MB; the free space differs
            // by machine, so only the text around it is matched.
            Assert.Contains("Version 1.0.0   -   download 0.0 MB   -   needs about 0.0 MB of free space (", t);
            // The notes follow the summary after a Windows line break.
            Assert.Contains(" free)\r\nFirst release", t);
            // Click is posted without waiting, so the result is awaited through Play.
            w.Click("Install");
            w.WaitFor(() => w.Enabled("Play"));
            Assert.Contains("Installed", w.Texts());
        }
        Assert.Equal("1.0.0", Here.Version(dir));
        Assert.True(File.Exists(Path.Combine(dir, "TradeRoutesOnline.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "TRO_Installer.exe")));
        using (var k = Registry.CurrentUser.OpenSubKey(Program.RegKey)) Assert.Equal(dir, k.GetValue("InstallLocation"));
    }

    [Fact] // job 3
    public void UpdateReplacesTheOlderVersionWhole()
    {
        string url = Here.Publish("update", "1.0.0"), dir = Here.Fresh("update");
        Assert.Equal(0, Here.Silent(url, dir));
        // A file no release contains; its absence after the update shows the folder was replaced
        // whole, not overwritten file by file.
        File.WriteAllText(Path.Combine(dir, "old.dat"), "");
        Here.Publish("update", "1.1.0");
        using (var w = new Window(url, dir))
        {
            w.WaitFor(() => w.Enabled("Update"));
            Assert.Contains("An older version (1.0.0) is installed here and will be updated.", w.Texts());
            w.Click("Update");
            w.WaitFor(() => w.Enabled("Play"));
        }
        Assert.Equal("1.1.0", Here.Version(dir));
        Assert.False(File.Exists(Path.Combine(dir, "old.dat")));
        Assert.False(Directory.Exists(dir + ".old") || Directory.Exists(dir + ".new"));
    }

    [Fact] // job 4
    public void UpToDateOffersPlayAndDownloadsNothing()
    {
        string url = Here.Publish("current", "1.0.0"), dir = Here.Fresh("current");
        Assert.Equal(0, Here.Silent(url, dir));
        // With the zip gone any download would fail, so exit 0 and the up-to-date line show
        // nothing was fetched.
        File.Delete(Path.Combine(Here.Www, "current", "tro-1.0.0.zip"));   // any download would fail now
        Assert.Equal(0, Here.Silent(url, dir));
        Assert.Contains("Already up to date 1.0.0", Here.Log());
        using (var w = new Window(url, dir))
        {
            w.WaitFor(() => w.Enabled("Play"));
            Assert.Contains("Up to date", w.Texts());
        }
    }

    [Fact] // job 5
    public void PlayStartsTheGameAndCloses()
    {
        string url = Here.Publish("play", "1.0.0"), dir = Here.Fresh("play");
        Assert.Equal(0, Here.Silent(url, dir));
        using (var w = new Window(url, dir))
        {
            w.WaitFor(() => w.Enabled("Play"));
            w.Click("Play");
            // Closed reads whether the UI thread has ended, which happens once Play closes the
            // window.
            Assert.True(Here.WaitUntil(() => w.Closed), "the window stayed open");
        }
        // The game exe writes started.txt beside itself on each start.
        Assert.True(Here.WaitUntil(() => File.Exists(Path.Combine(dir, "started.txt"))), "the game did not start");
    }

    static string Notes(string url, string dir)
    {
        using (var w = new Window(url, dir))
        {
            w.WaitFor(() => w.Enabled("Release notes"));
            w.Click("Release notes");
            Form d = w.Dialog();
            // The text is read and the dialog closed in one call on the UI thread that owns them.
            string t = w.On(() => { string s = d.Controls[0].Controls.OfType<TextBox>().Single().Text; d.Close(); return s; });
            // the window is closed only once the dialog has, or Mono keeps its modal loop running
            Assert.True(Here.WaitUntil(() => d.IsDisposed), "the notes stayed open");
            return t;
        }
    }

    [Fact] // job 6
    public void ReleaseNotesListWhatIsNewerThanTheInstalledVersion()
    {
        // Three versions published into one folder leave a manifest whose notes still cover 1.1.0
        // and 1.0.0, as the checks on Ports and Ships below rely on.
        Here.Publish("notes", "1.0.0", "Ships");
        Here.Publish("notes", "1.1.0", "Ports");
        string url = Here.Publish("notes", "1.2.0", "Storms"), dir = Here.Fresh("notes");
        // With nothing installed only the newest version's notes show.
        string fresh = Notes(url, dir);
        Assert.Contains("Version 1.2.0", fresh);
        Assert.DoesNotContain("1.1.0", fresh);

        // An empty game exe and version.txt are enough for the window to treat 1.0.0 as installed.
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "TradeRoutesOnline.exe"), "");
        File.WriteAllText(Path.Combine(dir, "version.txt"), "1.0.0");
        string older = Notes(url, dir);
        // Newest first, and the installed version's own notes are left out.
        Assert.True(older.IndexOf("Storms") < older.IndexOf("Ports"), older);
        Assert.True(older.IndexOf("Version 1.2.0") >= 0 && older.IndexOf("Version 1.1.0") >= 0, older);
        Assert.DoesNotContain("Ships", older);

        File.WriteAllText(Path.Combine(dir, "version.txt"), "1.2.0");
        Assert.Equal("Nothing new since version 1.2.0.", Notes(url, dir));

        // Without release_notes in the manifest the button stays disabled.
        Here.Edit("notes", m => m.Remove("release_notes"));
        using (var w = new Window(url, dir))
        {
            w.WaitFor(() => w.Enabled("Play"));
            Assert.False(w.Enabled("Release notes"));
        }
    }

    [Fact] // job 7
    public void ChangeFolderPutsTheGameInItsSubfolderAndChecksAgain()
    {
        // The folder picked is "Personal", the home folder, where the current version already is.
        string url = Here.Publish("change", "1.0.0");
        // The home folder's Trade Routes Online subfolder gets the current version first, so
        // picking home in the dialog leads to Up to date.
        string home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
        string sub = Path.Combine(home, "Trade Routes Online");
        Assert.Equal(0, Here.Silent(url, sub));
        using (var w = new Window(url, Here.Fresh("change")))
        {
            w.WaitFor(() => w.Enabled("Install"));
            w.Click("Change...");
            Form d = w.Dialog();
            w.On(() => {
                var tree = d.Controls.OfType<TreeView>().Single();
                // Personal is looked for among the children of the tree's first node.
                tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Personal");
                ((Button)Window.Find(d, "OK")).PerformClick();
                return 0; });
            w.WaitFor(() => w.Enabled("Play"));
            // The window shows the subfolder, the picked folder plus Trade Routes Online, not the
            // picked folder itself.
            Assert.Contains(sub, w.Texts());
            Assert.Contains("Up to date", w.Texts());

            // A folder typed into the box is checked once the box is left, and the game goes there.
            string typed = Here.Fresh("typed");
            // The box is found by the path it shows; moving focus to the button leaves the box and
            // starts the check, and Focus's result gives On a value to return.
            w.On(() => { var box = Window.Find(w.Form, sub); box.Focus(); box.Text = typed; return Window.Find(w.Form, "Change...").Focus(); });
            w.WaitFor(() => w.Enabled("Install"));
            w.Click("Install");
            w.WaitFor(() => w.Enabled("Play"));
            Assert.Equal("1.0.0", Here.Version(typed));
        }
    }

    [Fact] // job 8
    public void TooLittleFreeSpaceKeepsInstallOff()
    {
        string url = Here.Publish("space", "1.0.0");
        // Far more space than any test disk has free.
        Here.Edit("space", m => m["unpacked_size"] = 1000000000000000L);
        using (var w = new Window(url, Here.Fresh("space")))
        {
            w.WaitFor(() => w.Texts().Contains("Not enough free disk space"));
            Assert.False(w.Enabled("Install"));
        }
    }

    [Fact] // job 9
    public void NoServerOrBadManifestKeepsInstallOff()
    {
        // A port just found free, so nothing answers there.
        string none = "http://127.0.0.1:" + Here.FreePort() + "/latest.json", dir = Here.Fresh("noserver");
        using (var w = new Window(none, dir))
        {
            w.WaitFor(() => w.Texts().Contains("No connection"));
            Assert.Contains("Could not reach the game server.", w.Texts());
            Assert.False(w.Enabled("Install"));
        }
        Assert.Equal(1, Here.Silent(none, dir));
        Assert.Contains("FAILED", Here.Log());

        string url = Here.Publish("nofile", "1.0.0");
        // The server answers but the manifest lacks file, which still shows under the No
        // connection heading with its own message.
        Here.Edit("nofile", m => m.Remove("file"));
        using (var w = new Window(url, dir))
        {
            w.WaitFor(() => w.Texts().Contains("No connection"));
            Assert.Contains("The download information on the server is not readable.", w.Texts());
        }
    }
}
