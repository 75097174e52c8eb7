/*
 * Runs the built programs as separate mono processes and judges them by exit code, the files they
 * leave behind and their output. Each test copies its executables into a fresh temporary folder
 * through Support, so runs never share files. The Setup.exe tests compare installed files with the
 * resources embedded in the copied Setup.exe. The launcher tests drive its --check and
 * --play-check modes, and read check-result.txt or the output that the client inherits.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// The built programs started as a user or a script starts them, each from a folder of its own.
/// </summary>
public class Jobs {
    [Fact]
    public void SelfTestInstallsTheFiveEmbeddedFiles() {
        // Setup.exe sits in its own folder so that installation-test is created beside it and no
        // other test's files are involved.
        string setup = Support.Copy("Setup.exe", Support.Folder());
        Assert.Equal(0, Support.Run(setup, "--self-test"));
        foreach (string name in Support.Payload)
            Assert.Equal(Support.Embedded(setup, name), File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(setup), "installation-test", name)));
        // The launcher that Setup.exe installs must be byte for byte the launcher built next to
        // the tests.
        Assert.Equal(File.ReadAllBytes(Path.Combine(Support.Bin, Support.Payload[0])), File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(setup), "installation-test", Support.Payload[0])));
    }

    [Fact]
    public void UpdateInstallsAfterTheLauncherEndsAndRollsBackOnFailure() {
        // Passed as XDG_DATA_HOME, so the install goes to home/Elderion Launcher and not to the
        // real user's data folder.
        string home = Support.Folder();
        string setup = Support.Copy("Setup.exe", Support.Folder());
        // The first run waits for a process that is still running, the second gets it when it has ended.
        int pid = Process.Start("sleep", "1").Id;
        Assert.Equal(0, Support.Run(setup, "--update " + pid, home));
        string install = Path.Combine(home, "Elderion Launcher");
        foreach (string name in Support.Payload)
            Assert.Equal(Support.Embedded(setup, name), File.ReadAllBytes(Path.Combine(install, name)));

        // guide.txt, the third file, cannot be replaced: the two moved before it are undone.
        File.WriteAllText(Path.Combine(install, "Elderion Launcher.exe"), "old");
        // shard.json did not exist before the failed update, so after rollback it must be gone
        // again.
        File.Delete(Path.Combine(install, "shard.json"));
        File.Delete(Path.Combine(install, "guide.txt"));
        // A directory named guide.txt makes replacing it fail; in Payload order it follows the
        // launcher and shard.json.
        Directory.CreateDirectory(Path.Combine(install, "guide.txt"));
        Assert.NotEqual(0, Support.Run(setup, "--update " + pid, home));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "Elderion Launcher.exe")));
        Assert.False(File.Exists(Path.Combine(install, "shard.json")));
        // The rollback leaves no stray directory: guide.txt is the only one.
        Assert.Equal(new[] { "guide.txt" }, Directory.GetDirectories(install).Select(Path.GetFileName));
    }

    [Fact]
    public void CheckOnAFreshBuildReportsTheMissingInstallations() {
        string launcher = Support.Launcher();
        // With the shipped shard.json and no game folder, exit code 2 is expected and the TCP line
        // comes first.
        Assert.Equal(2, Support.Run(launcher, "--check"));
        string[] result = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(launcher), "check-result.txt"));
        Assert.Equal("TCP unavailable", result[0]);
        Assert.Contains("Ultima Online oyun klasörü bulunamadı.", result);
    }

    [Fact]
    public void CheckReportsTheServerAndTheClientVersion() {
        // Port 0 lets the system pick a free loopback port, which the launcher is then pointed at.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        string classic = Support.Copy("ClassicUO.exe", Support.Folder());
        string launcher = Support.Launcher("127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port, false, Support.GameData(), classic);
        string result = Path.Combine(Path.GetDirectoryName(launcher), "check-result.txt");
        Assert.Equal(0, Support.Run(launcher, "--check"));
        Assert.Equal(new[] { "TCP OK", "Client version: 7.0.20.0" }, File.ReadAllLines(result));
        server.Stop();
        // After the listener stops, only the TCP line changes and the exit code becomes 2, so that
        // code follows the server check.
        Assert.Equal(2, Support.Run(launcher, "--check"));
        Assert.Equal(new[] { "TCP unavailable", "Client version: 7.0.20.0" }, File.ReadAllLines(result));
    }

    [Fact]
    public void PlayCheckStartsTheClientWithTheShardsSettings() {
        string data = Support.GameData();
        string classic = Support.Copy("ClassicUO.exe", Support.Folder());
        string launcher = Support.Launcher("127.0.0.1", 2593, true, data, classic);
        // The client stand-in inherits the launcher's output and prints what it was given.
        using (Process process = Support.Start(launcher, "--play-check")) {
            try {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            } finally {
                // The ClassicUO process never exits by itself and holds the inherited output pipe
                // open, so it is killed by its folder before ReadToEnd on the next lines can
                // finish.
                Process.Start("pkill", "-f " + Path.GetDirectoryName(classic)).WaitForExit();
            }
            Assert.Equal(new[] { "ip: 127.0.0.1", "port: 2593", "ultimaonlinedirectory: " + data }, process.StandardOutput.ReadToEnd().Trim().Split('\n'));
        }
    }
}
