/*
 * Exercises the updater end to end and Installer's Stage and Apply checks, building release zips
 * on disk under the folder named by GITHUB_RELEASES. Every test works in a fresh temporary install
 * folder. The refusal tests then assert that the folder stays empty or that old files come back.
 * Release and Digest give each zip a matching URL, digest and size, so that each test breaks
 * exactly one property.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// Releases go to the GitHub stand-in's folder (stubs/github/serve); only the end-to-end test's tag is the highest.
public class Tests {
    const string Download = "https://github.com/LorleVia/MechAssault-PC-Recomp/releases/download/";
    const string Zero = "sha256:0000000000000000000000000000000000000000000000000000000000000000";
    const string Required = "MechAssault.exe game/MechAssault.exe game/compiler/xbe_recomp.exe version.txt";
    /// <summary>
    /// The assembly holding Installer is the launcher itself, so copying it as MechAssault.exe
    /// installs the program under test.
    /// </summary>
    static readonly string Exe = typeof(Installer).Assembly.Location;

    static string Folder() {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// Writes the zip as Installer.AssetName in a folder per tag, replacing any earlier one. Each
    /// space-separated name becomes an entry holding the executable for MechAssault.exe paths, the
    /// version text for version.txt, and otherwise the name itself.
    /// </summary>
    static string Release(string tag, string version, string names) {
        var folder = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("GITHUB_RELEASES"), tag));
        var zip = Path.Combine(folder.FullName, Installer.AssetName);
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in names.Split(' '))
                using (var stream = archive.CreateEntry(name).Open()) {
                    var data = name.EndsWith("MechAssault.exe") ? File.ReadAllBytes(Exe) :
                        Encoding.UTF8.GetBytes(name == "version.txt" ? version : name);
                    stream.Write(data, 0, data.Length);
                }
        return zip;
    }

    /// <summary>
    /// Produces sha256: followed by uppercase hex without dashes, the same form as the digest field
    /// that Update passes to Stage.
    /// </summary>
    static string Digest(string file) {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file))
            return "sha256:" + BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }

    [Fact]
    public void LauncherUpdatesItsInstallFromTheLatestRelease() {
        var install = Folder();
        var version = Path.Combine(install, "version.txt");
        File.Copy(Exe, Path.Combine(install, "MechAssault.exe"));
        File.WriteAllText(version, "1.0");
        // An extra header under game/compiler must be installed too, unlike game/evil.dll, which a
        // later test expects Stage to refuse.
        Release("v1.1", "1.1", Required + " game/compiler/include/xdk.h");
        // Redirected, so that the launcher and the updater it starts don't hold the test run's output open.
        Process.Start(new ProcessStartInfo(Path.Combine(install, "MechAssault.exe")) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }).Dispose();
        // Polls every 200 ms for up to a minute until version.txt reads 1.1 and no .mech-update-*
        // folder remains. An IOException while files are being replaced only counts as not done
        // yet.
        var done = false;
        for (var waited = Stopwatch.StartNew(); !done && waited.ElapsedMilliseconds < 60000; Thread.Sleep(200))
            try {
                done = File.ReadAllText(version) == "1.1" && !Directory.GetDirectories(install, ".mech-update-*").Any();
            } catch (IOException) {}
        Assert.True(done);
        Assert.Equal("game/compiler/include/xdk.h", File.ReadAllText(Path.Combine(install, "game/compiler/include/xdk.h")));
    }

    /// <summary>
    /// Each row breaks one rule: plain http, another host, another repository, another asset name,
    /// a missing or short digest, zero size, or one byte over 512 MiB. Stage must throw before
    /// writing anything to the install.
    /// </summary>
    [Theory]
    [InlineData("http://github.com/LorleVia/MechAssault-PC-Recomp/releases/download/v1/" + Installer.AssetName, Zero, 1)]
    [InlineData("https://github.example/LorleVia/MechAssault-PC-Recomp/releases/download/v1/" + Installer.AssetName, Zero, 1)]
    [InlineData("https://github.com/LorleVia/Other/releases/download/v1/" + Installer.AssetName, Zero, 1)]
    [InlineData(Download + "v1/Other.zip", Zero, 1)]
    [InlineData(Download + "v1/" + Installer.AssetName, null, 1)]
    [InlineData(Download + "v1/" + Installer.AssetName, "sha256:00", 1)]
    [InlineData(Download + "v1/" + Installer.AssetName, Zero, 0)]
    [InlineData(Download + "v1/" + Installer.AssetName, Zero, 512L * 1024 * 1024 + 1)]
    public void StageRefusesAnAddressDigestOrSizeItDoesNotAccept(string url, string digest, long size) {
        var install = Folder();
        Assert.Throws<InvalidDataException>(() => Installer.Stage(install, url, digest, size, new Version(1, 0)));
        Assert.Empty(Directory.GetFileSystemEntries(install));
    }

    /// <summary>
    /// Rows give a size one byte short, a size one byte over, or the right size with the Zero
    /// digest instead of the zip's own.
    /// </summary>
    [Theory]
    [InlineData(-1, false)]
    [InlineData(1, false)]
    [InlineData(0, true)]
    public void StageRefusesADownloadThatDiffersFromWhatGitHubAdvertises(int extraSize, bool wrongDigest) {
        var install = Folder();
        var zip = Release("v0.1", "0.1", Required);
        Assert.Throws<InvalidDataException>(() => Installer.Stage(install, Download + "v0.1/" + Installer.AssetName,
            wrongDigest ? Zero : Digest(zip), new FileInfo(zip).Length + extraSize, new Version(0, 1)));
        Assert.Empty(Directory.GetFileSystemEntries(install));
    }

    /// <summary>
    /// Rows add an unlisted file under game/, add a second version file differing only in case,
    /// omit game/compiler/xbe_recomp.exe, and put version 0.6 inside a v0.5 release.
    /// </summary>
    [Theory]
    [InlineData("v0.2", "0.2", Required + " game/evil.dll")]
    [InlineData("v0.3", "0.3", Required + " Version.txt")]
    [InlineData("v0.4", "0.4", "MechAssault.exe game/MechAssault.exe version.txt")]
    [InlineData("v0.5", "0.6", Required)]
    public void StageRefusesAZipThatIsNotTheRelease(string tag, string version, string names) {
        var install = Folder();
        var zip = Release(tag, version, names);
        Assert.Throws<InvalidDataException>(() => Installer.Stage(install, Download + tag + "/" + Installer.AssetName,
            Digest(zip), new FileInfo(zip).Length, Version.Parse(tag.Substring(1))));
        Assert.Empty(Directory.GetFileSystemEntries(install));
    }

    /// <summary>
    /// Neither a path nested below a staging folder nor a child lacking the .mech-update- prefix
    /// may serve as the work folder.
    /// </summary>
    [Theory]
    [InlineData(".mech-update-x/files")]
    [InlineData("update-x")]
    public void ApplyRefusesAWorkFolderThatIsNotAStagingChildOfTheInstall(string work) {
        var install = Folder();
        Assert.Throws<InvalidDataException>(() =>
            Installer.Apply(new[] { "--apply-update", "1", install, Path.Combine(install, work) }));
    }

    [Fact]
    public void ApplyPutsTheOldFilesBackWhenAMoveFails() {
        var install = Folder();
        var work = Path.Combine(install, ".mech-update-x");
        File.WriteAllText(Path.Combine(install, "README.md"), "old");
        // version.txt moves last, and a folder in its place makes that move fail.
        Directory.CreateDirectory(Path.Combine(install, "version.txt"));
        foreach (var name in new[] { "README.md", "game/MechAssault.exe", "version.txt" }) {
            var staged = Path.Combine(work, "files", name);
            Directory.CreateDirectory(Path.GetDirectoryName(staged));
            File.WriteAllText(staged, "new");
        }
        Assert.Throws<IOException>(() =>
            Installer.Apply(new[] { "--apply-update", int.MaxValue.ToString(), install, work }));
        // After the failed move, the replaced file holds its old text again and the file that was
        // new to the install is removed, while the work folder keeps the staged copies.
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "README.md")));
        Assert.False(File.Exists(Path.Combine(install, "game/MechAssault.exe")));
        Assert.True(Directory.Exists(work));
    }
}
