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
            w.WaitFor(() => w.Enabled("Install"));
            string t = w.Texts();
            Assert.Contains("Version 1.0.0   -   download 0.0 MB   -   needs about 0.0 MB of free space (", t);
            Assert.Contains(" free)\r\nFirst release", t);
            w.Click("Install");
            w.WaitFor(() => w.Enabled("Play"));
            Assert.Contains("Installed", w.Texts());
        }
        Assert.Equal("1.0.0", Here.Version(dir));
        Assert.True(File.Exists(Path.Combine(dir, "TradeRoutesOnline.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "TRO_Installer.exe")));
        using (var k = Registry.CurrentUser.OpenSubKey(Program.RegKey)) Assert.Equal(dir, k.GetValue("InstallLocation"));
    }
}
