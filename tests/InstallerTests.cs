/*
 * Drives the Installer class inside the test process, for what a child process cannot show:
 * cancelling mid-download, and the Size and Eta text helpers.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The Installer itself, for what a run from outside cannot time or see.</summary>
public class InstallerTests
{
    [Fact] // job 11
    public void CancelStopsTheDownloadAndKeepsThePart()
    {
        string url = Here.Publish("cancel", "1.0.0"), dir = Here.Fresh("cancel");
        string part = Path.Combine(Here.Temp, "tro-1.0.0.zip.part");
        Directory.CreateDirectory(Here.Temp);
        // The first 100 real bytes of the zip make a valid part.
        File.WriteAllBytes(part, File.ReadAllBytes(Path.Combine(Here.Www, "cancel", "tro-1.0.0.zip")).Take(100).ToArray());

        var inst = new Installer(url, dir, null);
        inst.LoadManifest();
        // With Cancel set before Install, the throw must leave the part at 100 bytes and create no
        // game folder.
        inst.Cancel = true;
        Assert.Throws<OperationCanceledException>(() => inst.Install());
        Assert.Equal(100, new FileInfo(part).Length);
        Assert.False(Directory.Exists(dir));

        // the next run carries on from the part
        inst.Cancel = false;
        // The same instance, manifest already loaded, resumes from the part.
        inst.Install();
        Assert.Equal("1.0.0", Here.Version(dir));
    }

    [Fact] // job 15
    public void ProgressTextRoundsAsItsCommentsSay()
    {
        // Decimal units: 1,500,000,000 gives two decimals in GB, 2,500,000 one in MB; 0.2 seconds
        // rounds up to 1 s and a negative estimate means unknown.
        Assert.Equal("1.50 GB", Installer.Size(1500000000));
        Assert.Equal("2.5 MB", Installer.Size(2500000));
        Assert.Equal("1 s", Installer.Eta(0.2));
        Assert.Equal("1 min 02 s", Installer.Eta(61.2));
        Assert.Equal("1 h 2 min", Installer.Eta(3725));
        Assert.Equal("working it out...", Installer.Eta(-1));
    }
}
