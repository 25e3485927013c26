using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

// The installer keeps one temp folder and one registry key (tests.runsettings gives the run a HOME
// and TMPDIR of its own), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The download server's stand-in (busybox httpd over one folder, a release in each subfolder),
/// and the installer run as its users run it.
/// </summary>
static class Here
{
    public static readonly string Root = FindRoot();
    public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TRO_Installer.exe");
    public static readonly string Temp = Path.Combine(Path.GetTempPath(), "TRO_Installer");
    public static readonly string Www = Path.Combine(Path.GetTempPath(), "www");
    public static readonly int Port = FreePort();
    static readonly Process httpd = Serve();      // started with the first use of Here

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "stubs", "publish"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    static Process Serve()
    {
        if (Directory.Exists(Www)) Directory.Delete(Www, true);
        Directory.CreateDirectory(Www);
        // The shell stops the server once this process is gone and its end of the pipe closes.
        var p = Process.Start(new ProcessStartInfo("sh", "-c \"busybox httpd -f -p 127.0.0.1:" + Port + " -h " + Www + " & read x; kill $!\"")
            { UseShellExecute = false, RedirectStandardInput = true });
        Assert.True(WaitUntil(() => { try { new TcpClient("127.0.0.1", Port).Close(); return true; } catch { return false; } }), "busybox httpd");
        return p;
    }

    /// <summary>Publishes a release with stubs/publish into its own folder; returns its manifest's address.</summary>
    public static string Publish(string name, string version, params string[] notes)
    {
        var args = new[] { Path.Combine(Www, name), version }.Concat(notes).Select(a => "\"" + a + "\"");
        using (var p = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "publish"), string.Join(" ", args)) { UseShellExecute = false }))
        {
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
        return Url(name) + "latest.json";
    }

    public static string Url(string name) { return "http://127.0.0.1:" + Port + "/" + name + "/"; }

    /// <summary>Changes a published latest.json.</summary>
    public static void Edit(string name, Action<Dictionary<string, object>> change)
    {
        string path = Path.Combine(Www, name, "latest.json");
        var js = new JavaScriptSerializer();
        var m = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        change(m);
        File.WriteAllText(path, js.Serialize(m));
    }

    /// <summary>A folder for a test to install into, not there yet, and the installer's temp folder emptied.</summary>
    public static string Fresh(string name)
    {
        if (Directory.Exists(Temp)) Directory.Delete(Temp, true);
        string d = Path.Combine(Path.GetTempPath(), "games", name, "Trade Routes Online");
        if (Directory.Exists(Path.GetDirectoryName(d))) Directory.Delete(Path.GetDirectoryName(d), true);
        Directory.CreateDirectory(Path.GetDirectoryName(d));
        return d;
    }

    /// <summary>Runs an installer exe with Mono, in a working folder of its own and with stubs/ first on PATH.</summary>
    public static int Run(string exe, params string[] args)
    {
        string work = Path.Combine(Path.GetTempPath(), "work");
        Directory.CreateDirectory(work);
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = work };
        psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using (var p = Process.Start(psi))
        {
            Assert.True(p.WaitForExit(120000), "the installer did not end");
            return p.ExitCode;
        }
    }

    /// <summary>The silent install, as a script runs it.</summary>
    public static int Silent(string url, string dir) { return Run(Exe, "/silent", "/manifest=" + url, "/dir=" + dir); }

    public static string Log() { return File.ReadAllText(Path.Combine(Temp, "install.log")); }

    public static string Version(string dir) { return File.ReadAllText(Path.Combine(dir, "version.txt")); }

    /// <summary>True once done, false when it is not done within 30 seconds.</summary>
    public static bool WaitUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed.TotalSeconds > 30) return false;
            Thread.Sleep(100);
        }
        return true;
    }
}

/// <summary>The installer's window, run in this process on a thread of its own as Program runs it.</summary>
sealed class Window : IDisposable
{
    public InstallerForm Form;
    readonly Thread ui;

    public Window(string manifestUrl, string dir, bool auto = false)
    {
        ui = new Thread(delegate() { Form = new InstallerForm(manifestUrl, dir, auto); Application.Run(Form); });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(Here.WaitUntil(() => Form != null && Form.IsHandleCreated), "the window did not open");
    }

    public bool Closed { get { return !ui.IsAlive; } }

    public T On<T>(Func<T> f) { return (T)Form.Invoke(f); }

    static IEnumerable<Control> All(Control c)
    {
        foreach (Control x in c.Controls) { yield return x; foreach (Control y in All(x)) yield return y; }
    }

    public static Control Find(Control c, string text) { return All(c).FirstOrDefault(x => x.Text == text); }

    public string Texts() { return On(() => string.Join("\n", All(Form).Select(c => c.Text))); }

    public bool Enabled(string button) { return On(() => { var b = Find(Form, button); return b != null && b.Enabled; }); }

    /// <summary>Clicked without waiting, as a modal dialog it opens would block the call.</summary>
    public void Click(string button) { Form.BeginInvoke((MethodInvoker)delegate { ((Button)Find(Form, button)).PerformClick(); }); }

    public void WaitFor(Func<bool> done) { Assert.True(Here.WaitUntil(done), "the window shows:\n" + Texts()); }

    /// <summary>The modal dialog the window has open.</summary>
    public Form Dialog()
    {
        Form d = null;
        Assert.True(Here.WaitUntil(() => (d = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible))) != null), "no dialog");
        return d;
    }

    public void Dispose()
    {
        if (!Closed) try { Form.Invoke((MethodInvoker)Form.Close); } catch (ObjectDisposedException) { }
        ui.Join(10000);
    }
}
