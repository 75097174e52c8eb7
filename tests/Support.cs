using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The in-process tests share the launcher's folder (Launcher.Root), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Support {
    internal static readonly string Bin = Path.GetDirectoryName(typeof(Support).Assembly.Location);
    internal static readonly string[] Payload = { "Elderion Launcher.exe", "shard.json", "guide.txt", "news.txt", "assets.json" };
    // The 6-byte header and one entry: id 1, flag 0, length 2, "hi".
    internal static readonly byte[] Cliloc = Encoding.ASCII.GetBytes("HEADER\u0001\0\0\0\0\u0002\0hi");

    internal static string Folder() {
        string path = Path.Combine(Path.GetTempPath(), "elderion-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string Copy(string name, string folder, string newName = null) {
        string target = Path.Combine(folder, newName ?? name);
        File.Copy(Path.Combine(Bin, name), target);
        return target;
    }

    /// <summary>
    /// A game data folder of version 7.0.20.0 that passes the file check, a few bytes a file.
    /// </summary>
    internal static string GameData() {
        string folder = Folder();
        Copy("client.exe", folder);
        File.WriteAllBytes(Path.Combine(folder, "Cliloc.enu"), Cliloc);
        foreach (string name in new[] { "tiledata.mul", "art.mul", "artidx.mul", "map0.mul" })
            File.WriteAllText(Path.Combine(folder, name), name);
        return folder;
    }

    /// <summary>
    /// A copy of the built launcher in a folder of its own; with a host, its shard.json and
    /// paths.json are written as the shard and the Folders button would.
    /// </summary>
    internal static string Launcher(string host = null, int port = 2593, bool localTest = false, string data = null, string client = null) {
        string folder = Folder();
        foreach (string name in Payload) Copy(name, folder);
        if (host != null) {
            File.WriteAllText(Path.Combine(folder, "shard.json"), global::Launcher.Json.Serialize(new { Host = host, Port = port, ClientVersion = "7.0.20.0", LocalTest = localTest }));
            File.WriteAllText(Path.Combine(folder, "paths.json"), global::Launcher.Json.Serialize(new { UoData = data, ClassicClient = client }));
        }
        return Path.Combine(folder, Payload[0]);
    }

    internal static Process Start(string exe, string arguments, string dataHome = null) {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) {
            UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe)
        };
        // Without a display a dialog fails at once instead of waiting for a click.
        info.EnvironmentVariables.Remove("DISPLAY");
        if (dataHome != null) info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        return Process.Start(info);
    }

    internal static int Run(string exe, string arguments, string dataHome = null) {
        using (Process process = Start(exe, arguments, dataHome)) {
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }
    }

    internal static byte[] Embedded(string setup, string name) {
        using (Stream resource = Assembly.LoadFile(setup).GetManifestResourceStream(name))
        using (var copy = new MemoryStream()) {
            resource.CopyTo(copy);
            return copy.ToArray();
        }
    }

    internal static string Sha256(byte[] data) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }
}
