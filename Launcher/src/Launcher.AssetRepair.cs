/*
 * Finds game data files whose SHA-256 differs from the assets.json baseline and restores them from
 * a separate installation. Restore expects the names FindDamaged returned. It checks every source
 * against the same baseline first, then swaps in verified copies one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

internal static class AssetRepair {
    /// <summary>
    /// Returns the baseline keys whose file is missing or hashes differently; an empty array means
    /// all listed files matched.
    /// </summary>
    internal static string[] FindDamaged(string folder) {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) {
            throw new IOException("Önce Ultima Online veri klasörünü seç.");
        }
        return Baseline()
            .Where(pair => !Matches(Path.Combine(folder, pair.Key), pair.Value))
            .Select(pair => pair.Key)
            .ToArray();
    }

    internal static void Restore(string destination, string reference, string[] damaged) {
        // Both folders are compared as full paths, ignoring case and trailing backslashes, so
        // C:\Game and c:\game\ count as the same folder and are rejected.
        if (string.Equals(
            Path.GetFullPath(destination).TrimEnd('\\'),
            Path.GetFullPath(reference).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase
        )) {
            throw new IOException("Onarım kaynağı ayrı bir Ultima Online kurulum klasörü olmalı.");
        }
        var baseline = Baseline();
        // All names are checked before any copy, so one unknown name or bad source file aborts the
        // repair with the destination untouched.
        if (damaged.Any(name =>
            !baseline.ContainsKey(name) ||
            !Matches(Path.Combine(reference, name), baseline[name]))) {
            throw new InvalidDataException("Kaynak dosyalar Bravovio'un doğrulanmış oyun veri sürümüyle eşleşmiyor.");
        }
        foreach (var name in damaged) {
            var target = Path.Combine(destination, name);
            var staged = Path.Combine(destination, Guid.NewGuid().ToString("N") + ".bravovio");
            try {
                File.Copy(Path.Combine(reference, name), staged);
                // Rehashing the staged copy catches a source file that changed between the check
                // above and the copy.
                if (!Matches(staged, baseline[name])) {
                    throw new IOException("Onarım kaynağı işlem sırasında değişti.");
                }
                if (File.Exists(target)) {
                    File.Replace(staged, target, null);
                } else {
                    File.Move(staged, target);
                }
            } finally {
                // After a successful replace or move the staged file no longer exists; after a
                // failure it is removed here.
                if (File.Exists(staged)) {
                    File.Delete(staged);
                }
            }
        }
    }

    private static Dictionary<string, string> Baseline() {
        return Launcher.Json.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(Launcher.Root, "assets.json"))
        );
    }

    private static bool Matches(string path, string expected) {
        if (!File.Exists(path)) {
            return false;
        }
        using (var stream = File.OpenRead(path)) {
            using (var sha = SHA256.Create()) {
                // BitConverter gives uppercase hex with dashes; the dashes are removed and case is
                // ignored, so lowercase baseline hashes also match.
                return string.Equals(
                    BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""),
                    expected,
                    StringComparison.OrdinalIgnoreCase
                );
            }
        }
    }
}
