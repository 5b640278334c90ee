/*
 * Fetches a small JSON release manifest, validates it, and compares its version with the running
 * one. If the user agrees, it downloads the installer into a fresh temp folder, checks the
 * installer's length and SHA-256 against the manifest, and launches it with /UPDATE. Check drives
 * the flow: it calls Latest, which calls Parse, and then Download. All requests share one
 * HttpClient configured in the static constructor. Check turns every failure into a message box.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Direct-download update path. Checks the release manifest, downloads the
// setup installer, verifies it, and runs it with /UPDATE before closing
// this viewer.
internal sealed class UpdateClient {
    // Release files always live next to viewer-release.json. This constant is
    // the trust root for both the manifest and download; redirects are disabled.
    private const string Site = "https://updates.example/downloads/";
    private const string Manifest = Site + "viewer-release.json";
    private const string Installer = Site + "TunaLogViewerSetup.exe";
    private const int MaxSetupBytes = 33554432; // 32 MiB

    private static readonly HttpClient Http;

    static UpdateClient() {
        HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
        Http = new HttpClient(handler);
        Http.Timeout = TimeSpan.FromSeconds(60);
        // Pre-.NET-4.7 default SecurityProtocol excludes TLS 1.2.
        if (System.Net.ServicePointManager.SecurityProtocol != 0) {
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;
        }
    }

    internal sealed class Release {
        public string version { get; set; }
        public string sha256 { get; set; }
        public int bytes { get; set; }
    }

    internal static Release Parse(string json) {
        Release r = new JavaScriptSerializer().Deserialize<Release>(json);
        // Build below zero means fewer than three version parts, so "2.1" is rejected while
        // "2.1.0" passes; bytes must lie in 1..MaxSetupBytes and sha256 must be exactly 64 hex
        // digits.
        if (r == null || !Version.TryParse(r.version, out Version parsed) ||
            parsed.Build < 0 || r.bytes <= 0 || r.bytes > MaxSetupBytes ||
            r.sha256 == null || !Regex.IsMatch(r.sha256, @"\A[0-9a-fA-F]{64}\z"))
            throw new InvalidDataException("The update information is invalid.");
        return r;
    }

    internal static async Task<Release> Latest() {
        using (HttpResponseMessage response = await Http.GetAsync(Manifest, HttpCompletionOption.ResponseHeadersRead)) {
            response.EnsureSuccessStatusCode();
            // The 8192-byte buffer limit makes an oversized manifest throw instead of being read
            // whole.
            await response.Content.LoadIntoBufferAsync(8192);
            return Parse(await response.Content.ReadAsStringAsync());
        }
    }

    internal static async Task<string> Download(Release release) {
        // A new GUID-named folder on every call keeps repeated downloads from colliding with an
        // earlier file.
        string directory = Path.Combine(Path.GetTempPath(), "TunaViewerUpdate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, "TunaLogViewerSetup.exe");
        try {
            using (HttpResponseMessage response = await Http.GetAsync(Installer, HttpCompletionOption.ResponseHeadersRead)) {
                response.EnsureSuccessStatusCode();
                // Capping the buffer at the manifest's byte count makes a larger body throw before
                // hashing; a shorter body fails the length check below.
                await response.Content.LoadIntoBufferAsync(release.bytes);
                byte[] data = await response.Content.ReadAsByteArrayAsync();
                using (SHA256 sha = SHA256.Create()) {
                    // BitConverter gives dash-separated uppercase pairs, so removing the dashes
                    // leaves 64 hex digits, which are compared ignoring case.
                    string actual = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
                    if (data.Length != release.bytes || !string.Equals(actual, release.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The download did not match the release. Please check again.");
                }
                File.WriteAllBytes(path, data);
            }
            return path;
        } catch {
            if (File.Exists(path)) File.Delete(path);
            Directory.Delete(directory, false);
            throw;
        }
    }

    internal static async Task Check(Form owner, string current) {
        try {
            Release release = await Latest();
            // The form may have closed during the await, and if so the flow ends silently.
            if (owner.IsDisposed) return;
            // Equal versions count as up to date; a malformed current version throws and is
            // reported by the catch.
            if (new Version(release.version) <= new Version(current)) {
                MessageBox.Show(owner, "You're up to date. Installed version: " + current, "Tuna Log Viewer");
                return;
            }
            if (MessageBox.Show(owner, "Version " + release.version + " is available. Download it, close this viewer, and run the update?",
                    "Update Tuna Log Viewer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            string installer = await Download(release);
            if (owner.IsDisposed) return;
            ProcessStartInfo start = new ProcessStartInfo(installer, "/UPDATE");
            // Shell execution starts the setup as a separate process that keeps running after
            // owner.Close.
            start.UseShellExecute = true;
            Process.Start(start);
            owner.Close();
        } catch (Exception ex) {
            if (!owner.IsDisposed)
                MessageBox.Show(owner, "Could not complete the update. Your current viewer is still available.\n\n" + ex.Message,
                    "Tuna Log Viewer", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }
}
