using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;

/// <summary>The installer run as a child process, the way scripts and the game run it.</summary>
public class CommandLineTests
{

    [Fact] // job 2
    public void SilentInstallUnpacksChecksAndRegisters()
    {
        string url = Here.Publish("silent", "1.0.0"), dir = Here.Fresh("silent");
        Assert.Equal(0, Here.Run(Here.Exe, "/silent", "/manifest=" + url, "/dir=" + dir));

        Assert.Equal("1.0.0", Here.Version(dir));
        Assert.True(File.Exists(Path.Combine(dir, "TradeRoutesOnline.exe")));
        Assert.Equal(File.ReadAllBytes(Here.Exe), File.ReadAllBytes(Path.Combine(dir, "TRO_Installer.exe")));
        Assert.Contains("Installed Version 1.0.0 is ready to play.", Here.Log());
        using (var k = Registry.CurrentUser.OpenSubKey(Program.RegKey))
        {
            Assert.Equal("Trade Routes Online", k.GetValue("DisplayName"));
            Assert.Equal("1.0.0", k.GetValue("DisplayVersion"));
            Assert.Equal(dir, k.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(dir, "TRO_Installer.exe") + "\" /uninstall", k.GetValue("UninstallString"));
            Assert.Equal((int)(new FileInfo(Path.Combine(dir, "TradeRoutesOnline.exe")).Length / 1024), k.GetValue("EstimatedSize"));
        }
    }

    [Fact] // job 13
    public void UninstallRemovesEntryShortcutAndFolder()
    {
        string url = Here.Publish("uninstall", "1.0.0"), dir = Here.Fresh("uninstall");
        Assert.Equal(0, Here.Run(Here.Exe, "/silent", "/manifest=" + url, "/dir=" + dir));
        string desktop = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "Trade Routes Online.lnk");
        Directory.CreateDirectory(Path.GetDirectoryName(desktop));
        File.WriteAllText(desktop, "");

        Assert.Equal(0, Here.Run(Path.Combine(dir, "TRO_Installer.exe"), "/uninstall", "/silent"));
        Assert.False(File.Exists(desktop));
        using (var k = Registry.CurrentUser.OpenSubKey(Program.RegKey)) Assert.Null(k);
        Assert.True(Here.WaitUntil(() => !Directory.Exists(dir)), "the folder is still there");
    }
}
