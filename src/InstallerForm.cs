/*
 * Runs a game installer window: when shown, it builds an Installer for the chosen folder and
 * fetches the release manifest and free disk space on a background thread, then offers Install,
 * Update or Play. Worker threads never touch controls directly; every change is posted through Ui.
 * Each Prepare replaces the shared inst field, and background callbacks compare their own
 * Installer against it, so results for a folder no longer chosen are dropped. StartInstall runs
 * Installer.Install on a second thread and, once it returns an exe path, turns the main button
 * into Play.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Trade Routes Online - player installer.
//
// It asks the server what the newest release is and installs it into one
// folder. Running the same EXE again later updates the game.

static class Config
{
    // A JSON file the server keeps, pointing at the newest release.
    public const string ManifestUrl = "https://game-host.example/tro/download/latest.json";
}

internal class InstallerForm : Form
{
    /// <summary>
    /// When true, the install starts by itself as soon as the check finds a missing or older
    /// version and enough free space.
    /// </summary>
    readonly bool auto;
    Label title, info, status, detail, folderLabel; TextBox folder;
    Button change, go, cancel, notes;
    ProgressBar bar;
    string exePath;                   // set once installed; the Play button then launches it
    string manifestUrl;
    /// <summary>
    /// Replaced on every Prepare; threads keep their own reference and compare it with this field
    /// before changing the form.
    /// </summary>
    Installer inst;

    public InstallerForm(string manifestUrl, string dir, bool auto)
    {
        this.auto = auto;
        this.manifestUrl = manifestUrl;
        Text = "Trade Routes Online Setup"; ClientSize = new Size(560, 330);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(22, 27, 36); ForeColor = Color.FromArgb(232, 236, 243);
        Font = new Font("Segoe UI", 10);
        try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

        title = new Label { Text = "Trade Routes Online", Font = new Font("Segoe UI", 20, FontStyle.Bold),
                            ForeColor = Color.FromArgb(242, 184, 75), Left = 24, Top = 18, Width = 510, Height = 40 };
        info  = new Label { Text = "Contacting the server...", Left = 26, Top = 66, Width = 508, Height = 54 };

        folderLabel = new Label { Text = "Install to:", Left = 26, Top = 124, Width = 100 };
        folder = new TextBox { Text = dir, Left = 26, Top = 148, Width = 420, BackColor = Color.FromArgb(31, 38, 50), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        change = new Button { Text = "Change...", Left = 454, Top = 146, Width = 80, Height = 27, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 49, 66) };

        status = new Label { Text = "", Left = 26, Top = 190, Width = 508, Height = 24, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        bar    = new ProgressBar { Left = 26, Top = 218, Width = 508, Height = 22 };
        detail = new Label { Text = "", Left = 26, Top = 246, Width = 508, Height = 40 };

        go       = new Button { Text = "Install", Left = 340, Top = 288, Width = 100, Height = 30, Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(242, 184, 75), ForeColor = Color.FromArgb(26, 19, 4) };
        cancel   = new Button { Text = "Close", Left = 450, Top = 288, Width = 84, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 49, 66) };
        notes    = new Button { Text = "Release notes", Left = 26, Top = 288, Width = 130, Height = 30, Enabled = false, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 49, 66) };

        Controls.AddRange(new Control[] { title, info, folderLabel, folder, change, status, bar, detail, notes, go, cancel });
        notes.Click  += (_, __) => { ShowNotes(); };
        // The game's folder name is appended to the chosen folder, so picking C:\Games gives
        // C:\Games\Trade Routes Online, and the check is then run again for that path.
        change.Click += delegate { using (var d = new FolderBrowserDialog { Description = "Choose a folder for the game" })
                                     if (d.ShowDialog() == DialogResult.OK) { folder.Text = Path.Combine(d.SelectedPath, "Trade Routes Online"); Prepare(); } };
        // A folder typed into the box is checked again too, once the box is left.
        folder.Leave += delegate { if (folder.Text != inst.Dir) Prepare(); };
        // One button does two jobs: once exePath is set it starts the game and closes the form,
        // otherwise it begins the install.
        go.Click     += delegate { if (exePath != null) { Process.Start(exePath); Close(); } else StartInstall(); };
        // Only the installer's Cancel flag is set; the form closes right away and does not wait
        // for the worker thread.
        cancel.Click += delegate { if (inst != null) inst.Cancel = true; Close(); };
        Shown        += (_, __) => Prepare();
    }

    // The release notes: everything since the version already installed, newest
    // first; on a fresh install, the latest release only.
    void ShowNotes()
    {
        // With no manifest loaded yet, or no notes in it, the button does nothing.
        if (inst == null || inst.M == null || inst.M.release_notes == null || inst.M.release_notes.Length == 0) return;
        string have = inst.InstalledVersion();
        var sb = new System.Text.StringBuilder();
        int shown = 0;
        foreach (ReleaseNote rn in inst.M.release_notes)
        {
            // With notes for 1.3, 1.2 and 1.1 and version 1.2 installed, only 1.3 is shown; if the
            // installed version is not in the list, every entry is shown.
            if (have != null && rn.version == have) break;      // the list is newest first
            if (shown > 0) sb.Append("\r\n\r\n");
            sb.Append("Version " + rn.version + "  (" + rn.date + ")\r\n");
            if (rn.items != null) foreach (string s in rn.items) sb.Append("\r\n  - " + s + "\r\n");
            shown++;
            if (have == null) break;                             // fresh install: the latest release only
        }
        // Nothing is shown only when the newest entry is the installed version.
        if (shown == 0) sb.Append("Nothing new since version " + have + ".");

        using (var win = new Form {
            Text = "Release notes", Width = 660, Height = 520,
            StartPosition = FormStartPosition.CenterParent,
            BackColor = Color.FromArgb(24, 28, 38), ForeColor = Color.White,
            MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog })
        using (var text = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(24, 28, 38), ForeColor = Color.White,
            BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10),
            Text = sb.ToString() })
        using (var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) })
        using (var close = new Button {
            Text = "Close", Dock = DockStyle.Bottom, Height = 34,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(40, 49, 66) })
        {
            close.Click += delegate { win.Close(); };
            panel.Controls.Add(text); win.Controls.Add(panel); win.Controls.Add(close);
            // Clearing the selection keeps the notes from opening highlighted; the window is modal
            // and owned by the installer form.
            text.Select(0, 0); win.ShowDialog(this);
        }
    }

    /// <summary>
    /// Posts the action to the UI thread without waiting; if the form has no handle yet or is
    /// already disposed, or the post throws, the update is silently dropped.
    /// </summary>
    void Ui(MethodInvoker a) { if (IsHandleCreated && !IsDisposed) try { BeginInvoke(a); } catch { } }

    void Prepare()
    {
        // Clearing exePath here means the main button installs again rather than launching a game
        // from a previous folder.
        go.Enabled = false; status.Text = ""; detail.Text = ""; bar.Value = 0; exePath = null; go.Text = "Install";
        inst = new Installer(manifestUrl, folder.Text, delegate(string s, string d, double f)
        {
            Ui(delegate { status.Text = s; detail.Text = d;
                // f is a fraction from 0 to 1: 0.456 gives 45 and anything above 1 is held at 100;
                // a negative f switches the bar to the marquee style for work of unknown length.
                if (f >= 0) { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, (int)(f * 100))); }
                else bar.Style = ProgressBarStyle.Marquee; });
        });
        // The manifest fetch and disk check run off the UI thread; every control change goes back
        // through Ui. The thread keeps its own Installer, and its results are dropped once a
        // later Prepare has replaced it.
        Installer cur = inst;
        new Thread(delegate()
        {
            try {
                cur.LoadManifest();
                string have = cur.InstalledVersion();
                Manifest m = cur.M;
                long free = cur.FreeSpace();
                // Needs more than the unpacked size plus the download plus a 200 MiB margin; a 1
                // GiB download that unpacks to 3 GiB needs over 4 GiB 200 MiB free.
                bool enough = free > (m.unpacked_size + m.size + 200L * 1024 * 1024);
                Ui(delegate
                {
                    // A later Prepare has replaced the installer, so this result belongs to a
                    // folder no longer chosen.
                    if (cur != inst) return;
                    notes.Enabled = ( m.release_notes != null && m.release_notes.Length > 0 );
                    info.Text = "Version " + m.version + "   -   download " + Installer.Size(m.size)
                                + "   -   needs about " + Installer.Size(m.unpacked_size + m.size) + " of free space (" + Installer.Size(free) + " free)\r\n" + (m.notes ?? "");
                    // When the installed version matches, Play is offered without the disk space
                    // check.
                    if (have == m.version) {
                        status.Text = "Up to date"; detail.Text = "Version " + have + " is already installed here.";
                        exePath = Path.Combine(cur.Dir, m.exe); go.Text = "Play"; go.Enabled = true;
                    } else {
                        if (have != null) detail.Text = "An older version (" + have + ") is installed here and will be updated.";
                        go.Text = have != null ? "Update" : "Install";
                        go.Enabled = enough;
                        if (!enough) status.Text = "Not enough free disk space for this install. Free some space or choose another folder.";
                        // Auto mode never starts an install that would run short of space; the
                        // button then stays disabled with the message shown.
                        if (auto && enough) StartInstall();
                    }
                });
            } catch (Exception e) {
                // Any failure in the fetch or disk check lands here; the main button stays
                // disabled, so only closing and reopening the installer retries.
                Ui(delegate { if (cur != inst) return; info.Text = "Could not reach the game server."; status.Text = "No connection";
                    detail.Text = e.Message + "\r\nCheck your internet connection, then close this window and open the installer again."; bar.Style = ProgressBarStyle.Continuous; });
            }
        }) { IsBackground = true }.Start();
    }

    Thread worker;
    void StartInstall()
    {
        // The folder box and Change button are locked so the folder cannot change while the worker
        // uses inst.
        go.Enabled = false; change.Enabled = false; folder.ReadOnly = true; cancel.Text = "Cancel";
        bar.Style = ProgressBarStyle.Continuous;
        worker = new Thread(delegate()
        {
            try {
                string exe = inst.Install();
                Ui(delegate { exePath = exe; status.Text = "Installed"; detail.Text = "Trade Routes Online " + inst.M.version + " is ready. A shortcut is on your desktop."; bar.Value = 100; go.Text = "Play"; go.Enabled = true; cancel.Text = "Close"; });
            } catch (OperationCanceledException) {
                // After a cancel the main button stays disabled and the folder stays locked; the
                // only way on is Close.
                Ui(delegate { status.Text = "Cancelled"; detail.Text = "Run the installer again to carry on; the part already downloaded is kept."; cancel.Text = "Close"; });
            } catch (Exception e) {
                // A failure unlocks the folder and offers Try again; since exePath is cleared,
                // that click calls StartInstall again with the same installer.
                Ui(delegate { status.Text = "Something went wrong"; detail.Text = e.Message; go.Text = "Try again"; go.Enabled = true; change.Enabled = true; folder.ReadOnly = false; cancel.Text = "Close"; exePath = null; bar.Style = ProgressBarStyle.Continuous; });
            }
        }) { IsBackground = true };
        worker.Start();
    }
}
