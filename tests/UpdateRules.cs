/*
 * UpdateServer sets up a local https server once per test class: a certificate for localhost that
 * Mono's user store trusts, and an openssl s_server on a free port that serves the files in its
 * folder. UpdateRules signs each update manifest with its own RSA key and writes it to that folder
 * as feed.json. Each test then passes the feed's address and the key's modulus to Updates.Run or
 * Updates.VerifyManifest. Downloaded packages are looked for in Launcher.Root/Downloads, which is
 * compared before and after each run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// The update server: openssl's s_server serving its folder over https on localhost, with a
/// certificate that Mono is told to trust.
/// </summary>
public sealed class UpdateServer : IDisposable {
    internal readonly string Folder = Support.Folder();
    internal readonly int Port;
    private readonly Process server;

    public UpdateServer() {
        // The folder name in the subject gives each run's certificate a subject of its own. With
        // -nodes the key has no passphrase, so s_server starts without a prompt. The
        // subjectAltName makes the certificate match the host name localhost.
        Shell("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost/O=" + Path.GetFileName(Folder) + " -addext subjectAltName=DNS:localhost -keyout key.pem -out cert.pem");
        Shell("cert-sync", "--user cert.pem");
        // A free port is taken from the system and released at once, so that s_server can bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        // -WWW serves files named in the request path from the working directory, here Folder.
        server = Process.Start(new ProcessStartInfo("openssl", "s_server -quiet -WWW -accept " + Port + " -cert cert.pem -key key.pem") { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true });
        // Polls up to 50 times, 100 ms apart (about 5 seconds), until a TCP connection succeeds,
        // and then goes on either way.
        for (int tries = 0; tries < 50 && !Launcher.Reachable(new Profile { Host = "localhost", Port = Port }).Result; tries++) Thread.Sleep(100);
    }

    private void Shell(string program, string arguments) {
        using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
            // Output is read to its end before waiting, so that a full pipe cannot stall the tool.
            // A nonzero exit fails the fixture.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    public void Dispose() {
        server.Kill();
    }
}

public class UpdateRules : IClassFixture<UpdateServer> {
    private readonly UpdateServer server;
    /// <summary>
    /// xUnit builds a new UpdateRules for each test, so each test signs with a fresh 2048-bit key.
    /// </summary>
    private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
    /// <summary>
    /// Any file will do as the package; only its bytes and their SHA-256 are compared.
    /// </summary>
    private readonly byte[] package = File.ReadAllBytes(Path.Combine(Support.Bin, "client.exe"));

    public UpdateRules(UpdateServer value) {
        server = value;
        File.WriteAllBytes(Path.Combine(server.Folder, "setup.exe"), package);
    }

    /// <summary>
    /// The signature covers exactly the payload bytes (PKCS#1 v1.5 with SHA-256), and both are sent
    /// as base64 in one JSON object.
    /// </summary>
    private static string Signed(RSA signer, byte[] payload) {
        return Launcher.Json.Serialize(new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
    }

    private static string Modulus(RSA rsa) {
        return Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
    }

    /// <summary>
    /// Publish writes a signed manifest with a version, a package location and a hash, then runs
    /// the update check against it. A true result means that a package was accepted.
    /// </summary>
    private Task<bool> Publish(string version, string location, string sha256, bool repair = false) {
        byte[] payload = Encoding.UTF8.GetBytes(Launcher.Json.Serialize(new { Version = version, Package = location, Sha256 = sha256 }));
        File.WriteAllText(Path.Combine(server.Folder, "feed.json"), Signed(key, payload));
        return Updates.Run(new Profile { UpdateFeed = "https://localhost:" + server.Port + "/feed.json", UpdatePublicModulus = Modulus(key) }, repair);
    }

    /// <summary>
    /// Returns no files while the folder does not exist yet, so a before/after comparison works on
    /// the first run too.
    /// </summary>
    private static string[] Downloads() {
        string folder = Path.Combine(Launcher.Root, "Downloads");
        return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
    }

    [Fact]
    public void OnlyA2048BitSignatureOfThePayloadIsAccepted() {
        byte[] payload = Encoding.UTF8.GetBytes("{\"Version\":\"1.0.1\"}");
        Assert.Equal("1.0.1", Updates.VerifyManifest(Signed(key, payload), Modulus(key)).Version);

        // Swaps in another payload but keeps the old signature, which must no longer verify.
        string changed = Signed(key, payload).Replace(Convert.ToBase64String(payload), Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"Version\":\"9.0.0\"}")));
        Assert.Throws<InvalidDataException>(() => Updates.VerifyManifest(changed, Modulus(key)));
        using (var other = new RSACryptoServiceProvider(2048))
            Assert.Throws<InvalidDataException>(() => Updates.VerifyManifest(Signed(other, payload), Modulus(key)));
        // This signature matches its own modulus, so the rejection can only come from the 1024-bit
        // key size.
        using (var small = new RSACryptoServiceProvider(1024))
            Assert.Throws<InvalidDataException>(() => Updates.VerifyManifest(Signed(small, payload), Modulus(small)));
    }

    [Fact]
    public async Task ANewerVerifiedPackageIsDownloadedAndStarted() {
        string[] before = Downloads();
        // The relative location setup.exe is looked up on the feed's server, and exactly one new
        // file must appear.
        Assert.True(await Publish("1.0.1", "setup.exe", Support.Sha256(package)));
        string setup = Assert.Single(Downloads().Except(before));
        Assert.Equal(package, File.ReadAllBytes(setup));
    }

    [Fact]
    public async Task OlderOrSameVersionsInstallOnlyOnRepair() {
        Assert.False(await Publish("0.9.0", "setup.exe", Support.Sha256(package)));
        Assert.False(await Publish(Launcher.Version.ToString(), "setup.exe", Support.Sha256(package)));
        // An unchanged version is installed only when repair is requested.
        Assert.True(await Publish(Launcher.Version.ToString(), "setup.exe", Support.Sha256(package), true));
    }

    [Fact]
    public async Task PackagesFromAnotherHostOrWithAnotherHashAreRefused() {
        string[] before = Downloads();
        // The same server reached by IP rather than by localhost is refused, as are a different
        // port and a wrong hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => Publish("1.0.1", "https://127.0.0.1:" + server.Port + "/setup.exe", Support.Sha256(package)));
        await Assert.ThrowsAsync<InvalidDataException>(() => Publish("1.0.1", "https://localhost:1/setup.exe", Support.Sha256(package)));
        await Assert.ThrowsAsync<InvalidDataException>(() => Publish("1.0.1", "setup.exe", Support.Sha256(new byte[1])));
        // None of the refused packages left a file in Downloads.
        Assert.Equal(before, Downloads());
    }
}
