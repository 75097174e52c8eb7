/*
 * Launches a game client against one configured shard server: LoadProfile reads shard.json,
 * overlays folder choices saved by SavePaths in paths.json, and fills any missing or stale folder
 * by searching the registry and fixed install folders. The resulting Profile is then either
 * checked headlessly, launched for a short smoke test, or handed to the launcher window.
 * CheckFiles, DataVersion and Reachable validate the data folder, client executable and TCP
 * endpoint. Play writes a settings file and starts the client process with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Shard settings from shard.json, with UoData and ClassicClient possibly replaced from paths.json
/// or discovery; Port is checked to lie in 1..65535 by LoadProfile.
/// </summary>
internal sealed class Profile {
    public string Host { get; set; }
    public int Port { get; set; }
    public string ClientVersion { get; set; }
    public string Website { get; set; }
    public string Forum { get; set; }
    public string UpdateFeed { get; set; }
    public string UpdatePublicModulus { get; set; }
    public string UoData { get; set; }
    public string ClassicClient { get; set; }
    public bool LocalTest { get; set; }
}

internal static class Launcher {
    internal static readonly string Root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    internal static readonly Version Version = Assembly.GetExecutingAssembly().GetName().Version;
    /// <summary>
    /// Shared serializer for shard.json, paths.json and the client settings; JSON longer than
    /// 262144 characters makes it throw, which Main reports as exit code 1.
    /// </summary>
    internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 262144 };
    internal const string OfficialUo = "https://uo.com/client-download/";
    internal const string OfficialClassic = "https://www.classicuo.eu/";

    [STAThread]
    private static int Main(string[] args) {
        try {
            Profile profile = LoadProfile();
            // Headless check mode: writes the TCP result, the detected data version and each
            // problem line to check-result.txt, exiting 0 only when there are no problems and the
            // server answered, otherwise 2.
            if (args.Length == 1 && args[0] == "--check") {
                string[] problems = CheckFiles(profile);
                bool reachable = Reachable(profile).GetAwaiter().GetResult();
                File.WriteAllLines(Path.Combine(Root, "check-result.txt"), new[] { reachable ? "TCP OK" : "TCP unavailable", "Client version: " + DataVersion(profile) }.Concat(problems));
                return problems.Length == 0 && reachable ? 0 : 2;
            }
            // Smoke-test mode, honoured only when LocalTest is set: exit 3 means the client quit
            // within five seconds, 0 means it was still running then.
            if (profile.LocalTest && args.Length == 1 && args[0] == "--play-check") {
                if (CheckFiles(profile).Length != 0) return 2;
                Process process = Play(profile);
                return process.WaitForExit(5000) ? 3 : 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherWindow(profile));
            return 0;
        } catch (Exception exception) {
            // A dialog is shown only for a plain interactive start, so the check modes fail
            // silently with exit code 1.
            if (args.Length == 0) MessageBox.Show(exception.Message, "Bravovio Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    internal static Profile LoadProfile() {
        Profile profile = Json.Deserialize<Profile>(File.ReadAllText(Path.Combine(Root, "shard.json")));
        // An empty host passes this check and is rejected later by Play; a non-empty host must
        // parse as a DNS name or IP address.
        if (profile == null || profile.Port < 1 || profile.Port > 65535 || (!string.IsNullOrWhiteSpace(profile.Host) && Uri.CheckHostName(profile.Host) == UriHostNameType.Unknown))
            throw new InvalidDataException("Sunucu adresi veya portu geçersiz.");
        string paths = Path.Combine(Root, "paths.json");
        if (File.Exists(paths)) {
            // Saved values replace the shard values even when null, which DiscoverInstallations
            // then refills.
            Profile saved = Json.Deserialize<Profile>(File.ReadAllText(paths));
            profile.UoData = saved.UoData;
            profile.ClassicClient = saved.ClassicClient;
        }
        DiscoverInstallations(profile);
        return profile;
    }

    private static void DiscoverInstallations(Profile profile) {
        // A saved data folder is kept only while it still exists; otherwise a fresh search runs,
        // which may yield null.
        if (string.IsNullOrWhiteSpace(profile.UoData) || !Directory.Exists(profile.UoData))
            profile.UoData = FindGameData(profile.ClientVersion);
        if (!string.IsNullOrWhiteSpace(profile.ClassicClient) && File.Exists(profile.ClassicClient)) return;
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // The first existing candidate wins, so the order sets priority; null if none exists.
        profile.ClassicClient = new[] {
            Path.Combine(local, "ClassicUO", "ClassicUO.exe"),
            Path.Combine(local, "ClassicUO", "client", "ClassicUO.exe"),
            Path.Combine(local, "ClassicUOLauncher", "ClassicUO", "ClassicUO.exe"),
            Path.Combine(local, "Programs", "ClassicUO", "ClassicUO.exe"),
            Path.Combine(programs, "ClassicUO", "ClassicUO.exe")
        }.FirstOrDefault(File.Exists);
    }

    internal static string FindGameData(string requiredVersion) {
        var candidates = new List<string>();
        // Both hives and both the native and 32-bit uninstall branches are scanned, so an install
        // registered in any of the four places is found.
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        using (var uninstall = hive.OpenSubKey(root)) {
            if (uninstall == null) continue;
            foreach (string key in uninstall.GetSubKeyNames())
            using (var item = uninstall.OpenSubKey(key)) {
                if (item == null) continue;
                string name = item.GetValue("DisplayName") as string;
                string location = item.GetValue("InstallLocation") as string;
                // The display name must contain the text case-insensitively; surrounding spaces
                // and quotes are stripped from the location because some installers store it
                // quoted.
                if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(location) && name.IndexOf("Ultima Online", StringComparison.OrdinalIgnoreCase) >= 0)
                    candidates.Add(location.Trim().Trim('"'));
            }
        }
        foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }) {
            string parent = Environment.GetFolderPath(folder);
            candidates.Add(Path.Combine(parent, "Electronic Arts", "Ultima Online Classic"));
            candidates.Add(Path.Combine(parent, "EA Games", "Ultima Online Classic"));
            candidates.Add(Path.Combine(parent, "Broadsword", "Ultima Online Classic"));
            candidates.Add(Path.Combine(parent, "Ultima Online Classic"));
        }
        // Appending a separator makes GetPathRoot yield the system drive root, e.g. a system
        // directory under C: gives the root of C:.
        string drive = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
        candidates.Add(Path.Combine(drive, "World of UO"));
        candidates.Add(Path.Combine(drive, "Ultima Online Classic"));
        // Registry entries come first, then Program Files folders, then drive-root folders;
        // duplicates differing only in case are dropped. A folder is accepted only when its
        // client.exe version equals requiredVersion exactly and both marker files exist, so a null
        // version never matches, since DataVersion returns "" rather than null.
        return candidates.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(path => DataVersion(new Profile { UoData = path }) == requiredVersion
                && File.Exists(Path.Combine(path, "Cliloc.enu"))
                && File.Exists(Path.Combine(path, "Tiledata.mul")));
    }

    internal static void SavePaths(Profile profile) {
        string file = Path.Combine(Root, "paths.json");
        string next = file + ".new";
        // Writing a side file first and then replacing or moving it means readers see either the
        // whole old file or the whole new one, never a partial write.
        File.WriteAllText(next, Json.Serialize(new { UoData = profile.UoData, ClassicClient = profile.ClassicClient }));
        if (File.Exists(file)) File.Replace(next, file, null); else File.Move(next, file);
    }

    internal static string DataVersion(Profile profile) {
        // The null fallback keeps Path.Combine from throwing before the emptiness check below.
        string client = Path.Combine(profile.UoData ?? "", "client.exe");
        if (string.IsNullOrWhiteSpace(profile.UoData) || !File.Exists(client)) return "";
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(client);
        return string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    internal static string[] CheckFiles(Profile profile) {
        var problems = new List<string>();
        if (string.IsNullOrWhiteSpace(profile.ClassicClient) || !File.Exists(profile.ClassicClient) || !string.Equals(Path.GetFileName(profile.ClassicClient), "ClassicUO.exe", StringComparison.OrdinalIgnoreCase))
            problems.Add("ClassicUO.exe bulunamadı. Resmî ClassicUO kurulumunu seç.");
        if (string.IsNullOrWhiteSpace(profile.UoData) || !Directory.Exists(profile.UoData)) {
            problems.Add("Ultima Online oyun klasörü bulunamadı.");
            // Later checks read files inside the data folder, so they are skipped when it is
            // missing.
            return problems.ToArray();
        }
        string actual = DataVersion(profile);
        if (actual != profile.ClientVersion) problems.Add("Oyun verisi sürümü " + (actual == "" ? "bulunamadı" : actual) + ". Bravovio için gereken sürüm " + profile.ClientVersion + ".");
        // tiledata is always required; art needs either the packed file or both classic files, and
        // map 0 needs either form.
        if (!NonEmpty(profile, "tiledata.mul") || (!NonEmpty(profile, "artLegacyMUL.uop") && (!NonEmpty(profile, "art.mul") || !NonEmpty(profile, "artidx.mul"))) || (!NonEmpty(profile, "map0LegacyMUL.uop") && !NonEmpty(profile, "map0.mul")))
            problems.Add("Temel harita veya görsel verileri eksik.");
        try {
            using (var reader = new BinaryReader(File.OpenRead(Path.Combine(profile.UoData, "Cliloc.enu")))) {
                // 13 bytes is the 6-byte header plus one 7-byte entry header, the smallest file
                // that can hold an entry.
                if (reader.BaseStream.Length < 13) throw new InvalidDataException();
                reader.BaseStream.Position = 6;
                int entries = 0;
                while (reader.BaseStream.Position < reader.BaseStream.Length) {
                    // Each entry is a 4-byte id, a skipped byte, a 2-byte text length and that
                    // many text bytes; a truncated entry header throws EndOfStreamException, which
                    // is an IOException and so lands in the catch below.
                    int id = reader.ReadInt32(); reader.ReadByte();
                    int length = reader.ReadUInt16();
                    // Non-positive ids and lengths running past the end of the file both count as
                    // corruption.
                    if (id <= 0 || reader.BaseStream.Length - reader.BaseStream.Position < length) throw new InvalidDataException();
                    reader.BaseStream.Seek(length, SeekOrigin.Current);
                    entries++;
                }
                if (entries == 0) throw new InvalidDataException();
            }
        } catch (IOException) { problems.Add("Cliloc.enu eksik veya bozuk. Metinler MegaCliloc hatası verebilir."); }
        catch (InvalidDataException) { problems.Add("Cliloc.enu eksik veya bozuk. Metinler MegaCliloc hatası verebilir."); }
        return problems.ToArray();
    }

    private static bool NonEmpty(Profile profile, string file) {
        var info = new FileInfo(Path.Combine(profile.UoData, file));
        return info.Exists && info.Length > 0;
    }

    internal static async Task<bool> Reachable(Profile profile) {
        if (string.IsNullOrWhiteSpace(profile.Host)) return false;
        using (var client = new TcpClient()) {
            try {
                Task connect = client.ConnectAsync(profile.Host, profile.Port);
                // Waits at most three seconds; on timeout the pending connect is abandoned and the
                // client disposed by the using block.
                Task done = await Task.WhenAny(connect, Task.Delay(3000));
                if (done != connect) return false;
                await connect;
                return client.Connected;
            } catch (SocketException) { return false; }
        }
    }

    internal static Process Play(Profile profile) {
        if (string.IsNullOrWhiteSpace(profile.Host)) throw new InvalidOperationException("Dağıtım için Bravovio bağlantı adresi henüz yapılandırılmadı.");
        string settingsPath = Path.Combine(Root, "classicuo-settings.json");
        // Rewritten on every launch; the content filter is on except for local testing, and
        // reconnect and account saving are off.
        File.WriteAllText(settingsPath, Json.Serialize(new {
            ip = profile.Host, port = profile.Port, ultimaonlinedirectory = profile.UoData,
            clientversion = profile.ClientVersion, musicvolume = 0,
            language = "ENU", filterenabled = !profile.LocalTest, reconnect = false, saveaccount = false
        }));
        // The client runs from its own folder but reads settings and profiles from the launcher
        // folder; Quote keeps paths with spaces as single arguments.
        return Process.Start(new ProcessStartInfo {
            FileName = profile.ClassicClient, WorkingDirectory = Path.GetDirectoryName(profile.ClassicClient),
            Arguments = "-settings " + Quote(settingsPath) + " -profilespath " + Quote(Path.Combine(Root, "Profiles")),
            UseShellExecute = false
        });
    }

    private static string Quote(string value) { return "\"" + value + "\""; }

    internal static void Open(string address) {
        // Only absolute https addresses are opened, through the shell's default handler.
        Uri uri; if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidOperationException("Bağlantı henüz yapılandırılmadı.");
        Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
    }
}
