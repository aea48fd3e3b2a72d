/*
 * Downloads a release ZIP, verifies it and replaces the installed files with its contents. Stage
 * checks the source address, size and SHA-256 digest, then extracts only allow-listed paths into
 * the "files" subfolder of a new ".mech-update-" folder inside the install folder. Start launches
 * a temporary copy of the running executable with the process id, install path and staging path.
 * Apply, running in that copy, waits for the old process to exit. It then moves staged files into
 * place, keeps the replaced ones under "backup", undoes the moves if one fails, and relaunches the
 * game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

static class Installer {
    internal const string AssetName = "MechAssault-Rev1-Windows-x64.zip";

    internal static string Stage(string install, string url, string digest, long size, Version expectedVersion) {
        Uri source;
        if (!Uri.TryCreate(url, UriKind.Absolute, out source) || source.Scheme != Uri.UriSchemeHttps ||
            source.Host != "github.com" || !source.AbsolutePath.StartsWith("/LorleVia/MechAssault-PC-Recomp/releases/download/", StringComparison.Ordinal) ||
            !source.AbsolutePath.EndsWith("/" + AssetName, StringComparison.Ordinal))
            throw new InvalidDataException("The release does not point to this project's Windows ZIP.");
        // The digest must be "sha256:" plus 64 hex digits, 71 characters in all, and the size must
        // be from 1 byte to 512 MiB.
        if (string.IsNullOrEmpty(digest) || !digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) ||
            digest.Length != 71 || size <= 0 || size > 512L * 1024 * 1024)
            throw new InvalidDataException("GitHub did not provide a valid ZIP size and SHA-256 digest.");

        // The GUID keeps each staging folder separate, and the ".mech-update-" prefix is what
        // Apply later requires.
        var work = Path.Combine(install, ".mech-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try {
            var zip = Path.Combine(work, "update.zip");
            using (var response = CreateRequest(source).GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = File.Create(zip)) {
                // ResponseUri is the final address after any redirects, so a chain that ends on
                // plain HTTP is rejected.
                if (response.ResponseUri.Scheme != Uri.UriSchemeHttps)
                    throw new InvalidDataException("The release download redirected away from HTTPS.");
                var buffer = new byte[65536]; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    // This runs before each write, so the file never grows past the advertised
                    // size; output.Length is the number of bytes written so far.
                    if (output.Length + read > size) throw new InvalidDataException("The ZIP exceeds its advertised size.");
                    output.Write(buffer, 0, read);
                }
                if (output.Length != size) throw new InvalidDataException("The update download is incomplete.");
            }

            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(zip)) {
                // BitConverter gives dash-separated hex pairs, so removing the dashes leaves 64
                // hex digits to compare with the digest, ignoring case.
                var actual = "sha256:" + BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                if (!string.Equals(actual, digest, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The download failed the GitHub SHA-256 check.");
            }

            var contents = Path.Combine(work, "files");
            Extract(zip, contents, expectedVersion);
            File.Delete(zip);
            return work;
        } catch {
            // Any failure, including a digest or version mismatch, deletes the whole staging
            // folder before rethrowing.
            Directory.Delete(work, true);
            throw;
        }
    }

    internal static HttpWebRequest CreateRequest(Uri address) {
        // OR-ing adds TLS 1.2 without turning off protocols that are already enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        var request = WebRequest.CreateHttp(address);
        request.UserAgent = "MechAssault-PC-Recomp";
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        return request;
    }

    /// <summary>
    /// A forward-slash ZIP path is accepted only if it matches a fixed layout. That layout is five
    /// root files, four under "game", eight under "game/compiler", anything under "include" or
    /// "xdk" there, and "config/game.toml".
    /// </summary>
    static bool IsPackageFile(string name) {
        var parts = name.Split('/');
        // Empty segments reject explicit directory entries and doubled slashes. Rejecting "." and
        // ".." stops paths from leaving the target folder, and rejecting names that end in a dot
        // or space stops names that Windows would trim.
        if (parts.Any(part => part.Length == 0 || part == "." || part == ".." ||
            part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            return false;
        if (parts.Length == 1)
            return new[] { "MechAssault.exe", "version.txt", "README.md", "SDK-LICENSE", "SDK-THIRD_PARTY.txt" }.Contains(name);
        if (parts[0] != "game") return false;
        if (parts.Length == 2)
            return new[] { "MechAssault.exe", "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" }.Contains(parts[1]);
        if (parts[1] != "compiler") return false;
        if (parts.Length == 3)
            return new[] { "clang.exe", "lld-link.exe", "xbe_recomp.exe", "MechAssault.lib", "LLVM-LICENSE.txt",
                           "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" }.Contains(parts[2]);
        // Below "include" or "xdk" any depth passes once the segment checks hold; for example,
        // "game/compiler/include/a/b.h" is accepted.
        return parts[2] == "include" || parts[2] == "xdk" ||
               (parts.Length == 4 && parts[2] == "config" && parts[3] == "game.toml");
    }

    static void Extract(string zip, string contents, Version expectedVersion) {
        // The case-insensitive set treats "A.txt" and "a.txt" as duplicates, since on Windows both
        // would land on the same file.
        var entries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        using (var archive = ZipFile.OpenRead(zip))
            foreach (var entry in archive.Entries) {
                var name = entry.FullName;
                if (!IsPackageFile(name) || !entries.Add(name) ||
                    entry.Length > 768L * 1024 * 1024 - total)
                    throw new InvalidDataException("Unexpected item in the Windows update ZIP: " + name);
                total += entry.Length;
                var target = Path.Combine(contents, name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                entry.ExtractToFile(target);
            }
        // The allow-list alone would accept a ZIP without these files, so their presence is
        // checked here.
        foreach (var required in new[] { "MechAssault.exe", "game/MechAssault.exe", "game/compiler/xbe_recomp.exe", "version.txt" })
            if (!entries.Contains(required)) throw new InvalidDataException("The update ZIP is missing " + required);
        Version staged;
        // Version equality also compares how many components are given, so "1.2.0" does not match
        // an expected 1.2.
        if (!Version.TryParse(File.ReadAllText(Path.Combine(contents, "version.txt")).Trim(), out staged) || staged != expectedVersion)
            throw new InvalidDataException("The ZIP version does not match the release tag.");
    }

    internal static void Start(string install, string work) {
        // Running from a temporary copy leaves the installed executable free to be replaced.
        var updater = Path.Combine(Path.GetTempPath(), "MechAssault-Update-" + Guid.NewGuid().ToString("N") + ".exe");
        File.Copy(Application.ExecutablePath, updater);
        try {
            var pid = Process.GetCurrentProcess().Id;
            var info = new ProcessStartInfo(updater,
                "--apply-update " + pid + " \"" + install.TrimEnd('\\') + "\" \"" + work + "\"");
            info.UseShellExecute = false;
            Process.Start(info);
        } catch { File.Delete(updater); throw; }
    }

    static void CheckInstallPath(string path) {
        // This walks from the path up to its root and refuses if any existing part is a reparse
        // point, such as a symbolic link or junction.
        for (var candidate = path; !string.IsNullOrEmpty(candidate); candidate = Path.GetDirectoryName(candidate))
            if ((File.Exists(candidate) || Directory.Exists(candidate)) &&
                (File.GetAttributes(candidate) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Cannot install through a linked file or directory: " + candidate);
    }

    /// <summary>
    /// args[1] is the process id, args[2] the install folder and args[3] the staging folder, in the
    /// order Start writes them.
    /// </summary>
    internal static void Apply(string[] args) {
        var install = Path.GetFullPath(args[2]);
        var work = Path.GetFullPath(args[3]);
        if (!string.Equals(Path.GetDirectoryName(work), install, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(work).StartsWith(".mech-update-", StringComparison.Ordinal))
            throw new InvalidDataException("Invalid update staging directory.");
        Process running = null;
        // ArgumentException means no process has that id, so running stays null and the wait below
        // is skipped.
        try { running = Process.GetProcessById(int.Parse(args[1])); } catch (ArgumentException) {}
        // Under Mono, WaitForExit(int) returns false at once for a process that is not our child, so
        // this polls HasExited, which Mono reports correctly.
        using (running)
            for (var waited = Stopwatch.StartNew(); running != null && !running.HasExited; Thread.Sleep(100))
                if (waited.ElapsedMilliseconds >= 15000)
                    throw new IOException("Close MechAssault before installing the update.");

        var contents = Path.Combine(work, "files");
        var backup = Path.Combine(work, "backup");
        var applied = new List<string>();
        var files = Directory.GetFiles(contents, "*", SearchOption.AllDirectories)
            .Select(file => file.Substring(contents.Length + 1))
            .OrderBy(name => name == "version.txt" ? 1 : 0).ToArray();
        // Every path is checked before anything moves, so a rejected name or a linked path leaves
        // the install untouched.
        foreach (var relative in files) {
            if (!IsPackageFile(relative.Replace('\\', '/'))) throw new InvalidDataException("Unexpected staged update file.");
            CheckInstallPath(Path.Combine(install, relative));
            CheckInstallPath(Path.Combine(contents, relative));
        }
        try {
            foreach (var relative in files) {
                var target = Path.Combine(install, relative);
                var old = Path.Combine(backup, relative);
                var staged = Path.Combine(contents, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(old));
                    File.Move(target, old);
                }
                // The path is recorded before the move, so rollback also covers a file whose old
                // copy was moved to backup but whose new copy never arrived.
                applied.Add(relative);
                File.Move(staged, target);
            }
        } catch {
            // Undoing in reverse deletes what sits at the target and restores the backup if there
            // is one, so files new in this update are simply removed.
            foreach (var relative in applied.AsEnumerable().Reverse()) {
                var target = Path.Combine(install, relative);
                var old = Path.Combine(backup, relative);
                if (File.Exists(target)) File.Delete(target);
                if (File.Exists(old)) File.Move(old, target);
            }
            throw;
        }
        // The backup is discarded only after every move has succeeded.
        Directory.Delete(work, true);
        Process.Start(new ProcessStartInfo(Path.Combine(install, "MechAssault.exe")) { WorkingDirectory = install });
    }
}
