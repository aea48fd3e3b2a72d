/*
 * Checks the latest GitHub release against the version in version.txt beside the executable and,
 * when the release is newer, has Installer stage the named zip asset and then calls
 * Installer.Start with the result. Main also accepts exactly four arguments starting with
 * --apply-update and passes them to Installer.Apply. Any other argument list does nothing. Any
 * exception from either path is shown in an error dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        try {
            if (args.Length == 4 && args[0] == "--apply-update") Installer.Apply(args);
            else if (args.Length == 0) Update();
        } catch (Exception e) {
            MessageBox.Show(e.Message, "MechAssault", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void Update() {
        var install = Path.GetDirectoryName(Application.ExecutablePath);
        var latest = new Uri("https://api.github.com/repos/LorleVia/MechAssault-PC-Recomp/releases/latest");
        Dictionary<string, object> release;
        using (var response = Installer.CreateRequest(latest).GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
            release = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        var tag = (string)release["tag_name"];
        // A leading v is dropped, so tag v1.1 parses as 1.1; a tag that still isn't a version
        // makes Version.Parse throw, which Main reports.
        var version = Version.Parse(tag.StartsWith("v") ? tag.Substring(1) : tag);
        var installed = Path.Combine(install, "version.txt");
        Version current;
        // Returns only when version.txt exists, parses, and is at least the release version; a
        // missing or unparsable file means update, and installed 1.0 against release 1.1
        // continues.
        if (File.Exists(installed) && Version.TryParse(File.ReadAllText(installed).Trim(), out current) && current >= version)
            return;
        // The asset is chosen by exact name, and its URL, digest and size go to Stage unchecked
        // here, so Stage must verify them.
        var asset = ((IEnumerable)release["assets"]).Cast<Dictionary<string, object>>()
            .FirstOrDefault(item => (string)item["name"] == Installer.AssetName);
        if (asset == null) throw new InvalidDataException("The latest release has no " + Installer.AssetName + ".");
        Installer.Start(install, Installer.Stage(install, (string)asset["browser_download_url"], (string)asset["digest"],
            Convert.ToInt64(asset["size"]), version));
    }
}
