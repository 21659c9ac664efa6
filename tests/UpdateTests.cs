/*
 * Each test starts an UpdateServer on the configured address, runs the launcher window through
 * Launcher.Run, clicks a button and reads the status label once that button is enabled again. The
 * launcher's installs land under InstallRoot, which Launcher points at one fresh temporary folder
 * for the whole process. Each test therefore uses its own version so that its "version-*" install
 * folder can be told apart from the others. The last test calls the private Extract method
 * directly, with no window or server.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Play and Check for updates against the stand-in update server on loopback.
public class UpdateTests
{
    private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The server signs releases with this key, and the tests that pass it expect the launcher to
    /// accept the signature.
    /// </summary>
    private static readonly string Key = File.ReadAllText(Path.Combine(Output, "UpdateKey.xml"));

    // A client folder with the stand-in client and, unless left out, its client-slots.lua.
    private static string ClientFolder(bool slots = true)
    {
        string folder = Launcher.TempFolder();
        File.Copy(Path.Combine(Output, "NorvonexWorld.exe"), Path.Combine(folder, "NorvonexWorld.exe"));
        if (slots) File.Copy(Path.Combine(Output, "client-slots.lua"), Path.Combine(folder, "client-slots.lua"));
        return folder;
    }

    // Clicks the button and returns the status text once the update is over.
    private static string Click(Form window, string button)
    {
        var clicked = Launcher.Field<Button>(window, button);
        clicked.PerformClick();
        // While waiting, PumpUntil keeps pumping messages on the UI thread so that the update's
        // progress and continuation can run. It throws after 60 seconds.
        Launcher.PumpUntil(() => clicked.Enabled);
        return Launcher.Field<Label>(window, "status").Text;
    }

    [Fact]
    public void PlayInstallsAndStartsTheClient()
    {
        using (new UpdateServer("1.4.2", ClientFolder(), Key))
            Launcher.Run(delegate(Form window) {
                Assert.Equal("Client started. You can open up to three game clients.", Click(window, "play"));
                // Single fails on zero or several matches, so exactly one install of this version
                // must exist.
                string install = Directory.GetDirectories(Launcher.InstallRoot, "1.4.2-*").Single();
                Assert.True(File.Exists(Path.Combine(install, ".verified")));
                // The client starts separately and writes client.log in its working folder, so
                // this waits rather than checking at once.
                Launcher.PumpUntil(() => File.Exists(Path.Combine(install, "client.log")));
            });
    }

    [Fact]
    public void CheckInstallsWithoutStartingTheClient()
    {
        using (new UpdateServer("1.5.0", ClientFolder(), Key))
            Launcher.Run(window => Assert.Equal("Client 1.5.0 is ready to play.", Click(window, "update")));
        // This runs after the server and window are disposed, so it only reads what the update
        // left on disk.
        string install = Directory.GetDirectories(Launcher.InstallRoot, "1.5.0-*").Single();
        Assert.True(File.Exists(Path.Combine(install, "NorvonexWorld.exe")));
        Thread.Sleep(2000); // time enough for a wrongly started client to write its log
        Assert.False(File.Exists(Path.Combine(install, "client.log")));
    }

    // The error paths that Play and Check rest on.

    [Fact]
    public void ForbiddenBeforePublicDownloadsOpen()
    {
        // With no version or client folder, the server answers every request with 403.
        using (new UpdateServer(null, null, null))
            Launcher.Run(window => Assert.StartsWith("Public downloads are not open yet.", Click(window, "play")));
    }

    [Fact]
    public void ReleaseSignedWithAnotherKeyIsRefused()
    {
        // A freshly made 2048-bit key signs the release, so its signature cannot match
        // UpdateKey.xml.
        using (var other = new RSACryptoServiceProvider(2048))
        using (new UpdateServer("1.6.0", ClientFolder(), other.ToXmlString(true)))
            Launcher.Run(window => Assert.StartsWith("The update signature could not be verified.", Click(window, "update")));
    }

    [Fact]
    public void PackageWithoutClientSlotsIsRefused()
    {
        using (new UpdateServer("1.7.0", ClientFolder(slots: false), Key))
            Launcher.Run(window => Assert.StartsWith("The update is missing required client files.", Click(window, "update")));
        // A refused package leaves no install folder behind.
        Assert.Empty(Directory.GetDirectories(Launcher.InstallRoot, "1.7.0-*"));
    }

    [Fact]
    public void ExtractRefusesEntryClimbingOutOfTheInstallFolder()
    {
        string folder = Launcher.TempFolder();
        string archive = Path.Combine(folder, "package.zip");
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("../escaped.txt").Open()))
            writer.Write("outside");
        var extract = Launcher.Program.GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static);
        // Invoke wraps whatever Extract throws in a TargetInvocationException, so the real error
        // is checked through InnerException.
        var error = Assert.Throws<TargetInvocationException>(
            () => extract.Invoke(null, new object[] { archive, Path.Combine(folder, "client") }));
        Assert.IsType<InvalidDataException>(error.InnerException);
        // The target is folder/client, so "../escaped.txt" would resolve to folder/escaped.txt.
        Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
    }
}
