/*
 * Checks for and installs launcher updates from a signed feed. Run fetches the feed over HTTPS and
 * has VerifyManifest check its RSA signature against the profile's modulus. It then validates the
 * manifest and downloads the package under a size cap. Once the package's SHA-256 matches, it
 * starts the package with this process's id; any failure deletes the download and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal static class Updates {
    /// <summary>
    /// Updates are off for local test profiles, or when the feed address or signing modulus is
    /// blank.
    /// </summary>
    internal static bool Available(Profile profile) {
        return
            !profile.LocalTest &&
            !string.IsNullOrWhiteSpace(profile.UpdateFeed) &&
            !string.IsNullOrWhiteSpace(profile.UpdatePublicModulus);
    }

    internal static UpdateManifest VerifyManifest(string json, string modulus) {
        var signed = Launcher.Json.Deserialize<SignedUpdate>(json);
        var payload = Convert.FromBase64String(signed.Payload);
        using (var rsa = new RSACng()) {
            // The key is built from the configured modulus and a fixed public exponent; keys under
            // 2048 bits are rejected even when the signature verifies.
            rsa.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String(modulus),
                Exponent = new byte[] { 1, 0, 1 }
            });
            if (
                rsa.KeySize < 2048 ||
                !rsa.VerifyData(
                    payload,
                    Convert.FromBase64String(signed.Signature),
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1
                )
            ) {
                throw new InvalidDataException("Güncelleme imzası doğrulanamadı.");
            }
        }
        // The payload bytes are read as UTF-8 JSON for the manifest only after the signature over
        // those raw bytes has passed.
        return Launcher.Json.Deserialize<UpdateManifest>(Encoding.UTF8.GetString(payload));
    }

    internal static async Task<bool> Run(Profile profile, bool repair) {
        if (!Available(profile)) {
            return false;
        }
        var feed = new Uri(profile.UpdateFeed);
        if (feed.Scheme != Uri.UriSchemeHttps) {
            throw new InvalidDataException("Güncelleme adresi HTTPS olmalı.");
        }
        using (var handler = new HttpClientHandler()) {
            // Redirects are not followed, so a 3xx reply fails as a non-success status instead of
            // moving a request to another host.
            handler.AllowAutoRedirect = false;
            using (var client = new HttpClient(handler)) {
                // This limit applies to each request made by this client; the package download
                // also carries its own 90-second token.
                client.Timeout = TimeSpan.FromSeconds(45);
                Version remote;
                Uri package;
                UpdateManifest manifest = VerifyManifest(
                    await client.GetStringAsync(feed),
                    profile.UpdatePublicModulus
                );
                // A relative Package resolves against the feed, so a feed at /u/feed.json with
                // Package setup.exe gives /u/setup.exe. The result must be HTTPS on the feed's
                // host and port, and the hash must be 64 characters long.
                if (
                    manifest == null ||
                    !Version.TryParse(manifest.Version, out remote) ||
                    !Uri.TryCreate(feed, manifest.Package, out package) ||
                    package.Scheme != Uri.UriSchemeHttps ||
                    package.Authority != feed.Authority ||
                    string.IsNullOrEmpty(manifest.Sha256) ||
                    manifest.Sha256.Length != 64
                ) {
                    throw new InvalidDataException("Güncelleme bilgileri geçersiz.");
                }
                // Older remote versions are ignored, and an equal version installs only in repair
                // mode; for example, 2.1 against 2.1 returns false unless repair is true.
                if (remote < Launcher.Version || (!repair && remote == Launcher.Version)) {
                    return false;
                }
                var directory = Path.Combine(Launcher.Root, "Downloads");
                Directory.CreateDirectory(directory);
                var setup = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".exe");
                try {
                    using (
                        var file = new FileStream(
                            setup,
                            FileMode.CreateNew,
                            FileAccess.ReadWrite,
                            FileShare.Read
                        )
                    ) {
                        using (
                            var timeout = new System.Threading.CancellationTokenSource(
                                TimeSpan.FromSeconds(90)
                            )
                        ) {
                            using (
                                var response = await client.GetAsync(
                                    package,
                                    HttpCompletionOption.ResponseHeadersRead,
                                    timeout.Token
                                )
                            ) {
                                using (var hasher = SHA256.Create()) {
                                    response.EnsureSuccessStatusCode();
                                    var length = response.Content.Headers.ContentLength;
                                    // The 64 MiB cap is checked against the declared length first
                                    // and again while streaming, since the header can be absent or
                                    // wrong.
                                    if (length.HasValue && length > 64L * 1048576) {
                                        throw new InvalidDataException("Kurulum paketi çok büyük.");
                                    }
                                    using (var network = await response.Content.ReadAsStreamAsync()) {
                                        var buffer = new byte[65536];
                                        int read;
                                        while ((read = await network.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) != 0) {
                                            if (file.Length + read > 64L * 1048576) {
                                                throw new InvalidDataException("Kurulum paketi çok büyük.");
                                            }
                                            await file.WriteAsync(buffer, 0, read, timeout.Token);
                                        }
                                    }
                                    // The hash is taken from the written file after rewinding, so
                                    // it covers exactly the bytes that will be started.
                                    file.Position = 0;
                                    var actual = BitConverter.ToString(hasher.ComputeHash(file)).Replace("-", "");
                                    if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase)) {
                                        throw new InvalidDataException("Kurulum paketi doğrulanamadı.");
                                    }
                                }
                            }
                        }
                    }
                    // The package receives --update and this process's id; returning true tells
                    // the caller that a verified package was launched.
                    Process.Start(new ProcessStartInfo(setup, "--update " + Process.GetCurrentProcess().Id) {
                        UseShellExecute = false
                    });
                    return true;
                } catch {
                    File.Delete(setup);
                    throw;
                }
            }
        }
    }
}
