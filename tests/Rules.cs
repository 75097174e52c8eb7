/*
 * Calls the launcher's and AssetRepair's static rules directly, within the test process, using
 * throwaway data folders from Support.GameData. Several tests overwrite files that the whole run
 * shares in Launcher.Root (shard.json, paths.json, assets.json) or add keys under HKCU's Uninstall
 * key. Each of them restores or deletes what it wrote in a finally block, so later tests see the
 * build's own state.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The rules that the launcher's game jobs rest on, called in process; Launcher.Root is this
/// test's output folder.
/// </summary>
public class Rules {
    /// <summary>
    /// Client path and version are fixed, so what CheckFiles reports depends only on the contents
    /// of the data folder.
    /// </summary>
    private static Profile Checked(string data) {
        return new Profile { UoData = data, ClassicClient = Path.Combine(Support.Bin, "ClassicUO.exe"), ClientVersion = "7.0.20.0" };
    }

    /// <summary>
    /// Art passes with both art.mul and artidx.mul or with artLegacyMUL.uop, and map0 with map0.mul
    /// or map0LegacyMUL.uop. A uop file does not make up for a missing tiledata.mul.
    /// </summary>
    [Theory]
    [InlineData("art.mul artidx.mul", "artLegacyMUL.uop", true)]
    [InlineData("artidx.mul", null, false)]
    [InlineData("map0.mul", "map0LegacyMUL.uop", true)]
    [InlineData("map0.mul", null, false)]
    [InlineData("tiledata.mul", "artLegacyMUL.uop", false)]
    public void ArtAndMapAreAcceptedInEitherFormat(string removed, string added, bool accepted) {
        string data = Support.GameData();
        foreach (string name in removed.Split(' ')) File.Delete(Path.Combine(data, name));
        // The file's content is only its own name; any non-empty text will do.
        if (added != null) File.WriteAllText(Path.Combine(data, added), added);
        // Accepted means CheckFiles returned no messages at all.
        Assert.Equal(accepted, Launcher.CheckFiles(Checked(data)).Length == 0);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(13)]
    public void ClilocThatIsEmptyOrTruncatedIsReported(int length) {
        string data = Support.GameData();
        // No entry at all, or one whose 2 bytes of text are cut off.
        byte[] cliloc = new byte[length];
        // Math.Min keeps the copy within the 15 source bytes if a longer length is ever added.
        Array.Copy(Support.Cliloc, cliloc, Math.Min(length, Support.Cliloc.Length));
        File.WriteAllBytes(Path.Combine(data, "Cliloc.enu"), cliloc);
        // Exactly this one message is expected, so the rest of the folder must still pass.
        Assert.Equal(new[] { "Cliloc.enu eksik veya bozuk. Metinler MegaCliloc hatası verebilir." }, Launcher.CheckFiles(Checked(data)));
    }

    [Fact]
    public void FoldersAreSavedAndOnlyThePathsAreReadBack() {
        string shard = Path.Combine(Launcher.Root, "shard.json"), paths = Path.Combine(Launcher.Root, "paths.json");
        string shipped = File.ReadAllText(shard);
        try {
            string data = Support.GameData(), classic = Path.Combine(Support.Bin, "ClassicUO.exe");
            Launcher.SavePaths(new Profile { UoData = data, ClassicClient = classic });
            Profile profile = Launcher.LoadProfile();
            // The empty Host comes from the shipped shard.json; only the two paths come from
            // paths.json.
            Assert.Equal(new[] { "", data, classic }, new[] { profile.Host, profile.UoData, profile.ClassicClient });

            // Host and Port written into paths.json are ignored on load: Host stays empty, and
            // Port keeps shard.json's 2593 rather than 7.
            File.WriteAllText(paths, Launcher.Json.Serialize(new { Host = "127.0.0.1", Port = 7, UoData = data, ClassicClient = classic }));
            profile = Launcher.LoadProfile();
            Assert.Equal(new object[] { "", 2593 }, new object[] { profile.Host, profile.Port });

            // 65536 is one past the largest TCP port, 65535, so loading must fail with
            // InvalidDataException.
            File.WriteAllText(shard, shipped.Replace("2593", "65536"));
            Assert.Throws<InvalidDataException>(() => Launcher.LoadProfile());
        } finally {
            File.WriteAllText(shard, shipped);
            File.Delete(paths);
        }
    }

    [Fact]
    public void GameDataIsFoundThroughTheUninstallEntryOfItsVersion() {
        string wanted = Support.Folder(), other = Support.Folder();
        Support.Copy("client.exe", wanted);
        // The ClassicUO build renamed to client.exe gives this folder a file version other than
        // 7.0.20.0.
        Support.Copy("ClassicUO.exe", other, "client.exe");
        string[] keys = { "Elderion Test A", "Elderion Test B" }, folders = { wanted, other };
        // Both entries carry the same DisplayName, so FindGameData must tell the folders apart by
        // their client.exe version.
        using (RegistryKey uninstall = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")) {
            try {
                for (int index = 0; index < keys.Length; index++) {
                    File.WriteAllBytes(Path.Combine(folders[index], "Cliloc.enu"), Support.Cliloc);
                    File.WriteAllText(Path.Combine(folders[index], "Tiledata.mul"), "tiledata");
                    using (RegistryKey entry = uninstall.CreateSubKey(keys[index])) {
                        entry.SetValue("DisplayName", "Ultima Online Classic");
                        entry.SetValue("InstallLocation", folders[index]);
                    }
                }
                Assert.Equal(wanted, Launcher.FindGameData("7.0.20.0"));
                Assert.Equal(other, Launcher.FindGameData("1.0.0.0"));
                File.Delete(Path.Combine(wanted, "Tiledata.mul"));
                // With Tiledata.mul gone, the folder that matches the version is rejected, and the
                // other one does not match it.
                Assert.Null(Launcher.FindGameData("7.0.20.0"));
            } finally {
                // Passing false makes the delete quiet when a key was never created.
                foreach (string key in keys) uninstall.DeleteSubKeyTree(key, false);
            }
        }
    }

    [Fact]
    public void RepairRestoresDamagedFilesOnlyFromAMatchingSource() {
        string good = Support.GameData(), damaged = Support.GameData(), wrong = Support.GameData();
        string[] names = { "map0.mul", "tiledata.mul" };
        // assets.json maps each name to the SHA-256 of the good folder's copy, so any other
        // content counts as damaged.
        File.WriteAllText(Path.Combine(Launcher.Root, "assets.json"), Launcher.Json.Serialize(names.ToDictionary(name => name, name => Support.Sha256(File.ReadAllBytes(Path.Combine(good, name))))));
        File.WriteAllText(Path.Combine(damaged, "map0.mul"), "broken");
        File.WriteAllText(Path.Combine(wrong, "map0.mul"), "other");
        try {
            string[] found = AssetRepair.FindDamaged(damaged);
            Assert.Equal(new[] { "map0.mul" }, found);
            // Restoring a folder from itself is refused with IOException.
            Assert.Throws<IOException>(() => AssetRepair.Restore(damaged, damaged, found));
            // The wrong folder's map0.mul fails the hash, so Restore throws before touching the
            // damaged file.
            Assert.Throws<InvalidDataException>(() => AssetRepair.Restore(damaged, wrong, found));
            Assert.Equal("broken", File.ReadAllText(Path.Combine(damaged, "map0.mul")));
            // Six files are client.exe, Cliloc.enu and the four data files, so failed restores
            // leave no temporary files behind.
            Assert.Equal(6, Directory.GetFiles(damaged).Length);

            AssetRepair.Restore(damaged, good, found);
            Assert.Empty(AssetRepair.FindDamaged(damaged));
        } finally {
            File.WriteAllText(Path.Combine(Launcher.Root, "assets.json"), "{}\n");
        }
    }

    [Theory]
    [InlineData("")]
    [InlineData("http://127.0.0.1/")]
    public void LinksOtherThanHttpsAreNotOpened(string address) {
        // An empty link and a plain-http link both throw with the same message.
        Assert.Equal("Bağlantı henüz yapılandırılmadı.", Assert.Throws<InvalidOperationException>(() => Launcher.Open(address)).Message);
    }
}
