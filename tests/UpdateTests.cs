/*
 * Runs an installed Update.exe as a separate process against a local Python update service that
 * serves zips from the packages folder. The test answers its dialogs through Programs.Answer, then
 * checks current.txt, previous.txt and the releases folder. The constructor installs 1.0.33 into
 * root, so every test starts from that release, and Dispose kills the service if a test started
 * one. The remaining tests call Update.exe methods directly to check refusals of a bad signature,
 * hash, unlisted file or short download, and which release folders pruning keeps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// Update.exe of a release that Setup installed, against the update service stand-in; or the calls
// that its window makes.
public class UpdateTests : IDisposable {
    /// <summary>
    /// Two fresh folders per test: root holds the installation, and packages holds what the service
    /// offers.
    /// </summary>
    readonly string root = Programs.TempFolder(), packages = Programs.TempFolder();
    Process service;

    public UpdateTests() { Programs.Call("Setup.exe", "InstallEmbedded", root); }
    /// <summary>
    /// Tests that never call Update leave service null, and an exited service is not killed again.
    /// </summary>
    public void Dispose() { if (service != null && !service.HasExited) service.Kill(); }

    static object Call(string method, params object[] args) { return Programs.Call("Update.exe", method, args); }
    string Package(string name) { return Path.Combine(packages, name); }
    string Read(string name) { return File.ReadAllText(Path.Combine(root, name)); }
    Process Update() {
        // Passes the packages folder and port 18090 to the script, then waits for its first output
        // line before Update.exe is launched.
        service = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Programs.Repo, "stubs", "update_service.py") + "\" \"" + packages + "\" 18090") { UseShellExecute = false, RedirectStandardOutput = true });
        service.StandardOutput.ReadLine();
        // Update.exe runs with no arguments and reaches the service through http_proxy on the same
        // port 18090, with loopback addresses listed in no_proxy; XDG_CONFIG_HOME points at the
        // built update-service folder.
        return Programs.Run(Path.Combine(root, "releases", "1.0.33", "Update.exe"), "", "http_proxy", "http://127.0.0.1:18090", "no_proxy", "localhost,127.0.0.1", "XDG_CONFIG_HOME", Programs.Build("update-service"));
    }
    // The service holds 1.0.34 in full and as a patch from 1.0.33 that holds only version.txt;
    // whileAsked runs once Update.exe has fetched the offer.
    void UpdatesTo1034(Action whileAsked) {
        // Both packages come from one 1.0.34 release, but the patch zip holds only version.txt, so
        // the other 1.0.34 files have to come from the installed 1.0.33.
        string release = Programs.Release(Programs.TempFolder(), "1.0.34");
        Programs.Zip(release, Package("Renlelia-1.0.34.zip"));
        Programs.Zip(release, Package("Renlelia-Patch-1.0.33-to-1.0.34.zip"), "version.txt");
        Process p = Update();
        Programs.WaitFor("淘小丫更新");
        // Runs while the offer dialog is open, after the offer was fetched and before Yes starts
        // the download, so it can remove or corrupt a package the offer already names.
        whileAsked();
        Programs.Answer("淘小丫更新", "Yes");
        Programs.Answer("更新已安装 · 1.0.34", "完成");
        Programs.Exited(p);
        Assert.Equal("1.0.34", Read("current.txt"));
        Assert.Equal("1.0.33", Read("previous.txt"));
    }

    [Fact]
    public void AppliesThePatchReusingTheFilesOfTheCurrentRelease() {
        // Deleting the full package after the offer leaves only the patch, so reaching 1.0.34
        // shows the patch was applied.
        UpdatesTo1034(() => File.Delete(Package("Renlelia-1.0.34.zip")));
        // Update.exe is not in the patch zip, so equal bytes show it was carried over from 1.0.33.
        Assert.Equal(File.ReadAllBytes(Path.Combine(root, "releases", "1.0.33", "Update.exe")), File.ReadAllBytes(Path.Combine(root, "releases", "1.0.34", "Update.exe")));
    }

    [Fact]
    public void APatchThatCannotApplyFallsBackToTheFullPackage() {
        // Overwriting the patch after the offer leaves the full 1.0.34 zip as the only way to
        // reach the state that UpdatesTo1034 asserts.
        UpdatesTo1034(() => File.WriteAllText(Package("Renlelia-Patch-1.0.33-to-1.0.34.zip"), "changed after the offer"));
    }

    [Fact]
    public void AnEqualVersionEndsTheRunWithNoDownload() {
        // The service offers only 1.0.33, the version already installed.
        Programs.Zip(Programs.Build("package"), Package("Renlelia-1.0.33.zip"));
        Process p = Update();
        Programs.Answer("lorrolor", "OK");
        Programs.Exited(p);
        // Only the 1.0.33 folder remains under releases, so nothing was unpacked.
        Assert.Equal(new[] { Path.Combine(root, "releases", "1.0.33") }, Directory.GetDirectories(Path.Combine(root, "releases")));
    }

    [Fact]
    public void VerifyRefusesALatestJsonSignedByAnotherKey() {
        byte[] payload = File.ReadAllBytes(Programs.Build("manifest.json"));
        // A fresh 2048-bit key signs the unchanged payload, so the bytes are intact but the
        // signature comes from a different key.
        using (var other = new RSACryptoServiceProvider(2048))
            Assert.Contains("签名无效", Programs.Refusal(() => Call("Verify", Programs.Envelope(payload, other.SignData(payload, "SHA256")))));
    }

    [Fact]
    public void InstallPatchRefusesAWrongHashAndAFileNotInItsList() {
        string release = Programs.Release(Programs.TempFolder(), "1.0.34"), zip = Package("patch.zip");
        var files = new Dictionary<string, object>();
        // Hashes every file of the 1.0.34 release with Update.exe's own Hash, keyed by path
        // relative to the release folder.
        foreach (string file in Directory.GetFiles(release, "*", SearchOption.AllDirectories)) files[file.Substring(release.Length + 1)] = Call("Hash", file);
        File.WriteAllText(Path.Combine(release, "BrandWindows.exe"), "not listed");
        Programs.Zip(release, zip, "version.txt", "BrandWindows.exe");
        // The first sha256 is the hash of version.txt rather than of the zip, so the check of the
        // whole package fails first.
        var patch = new Dictionary<string, object> { { "from", "1.0.33" }, { "sha256", files["version.txt"] }, { "files", files } };
        var manifest = new Dictionary<string, object> { { "version", "1.0.34" } };
        Assert.Contains("补丁校验失败", Programs.Refusal(() => Call("InstallPatch", zip, manifest, patch, root, null)));
        // With the zip's real hash, the next refusal must come from BrandWindows.exe, the entry
        // that the expected refusal treats as outside the files list.
        patch["sha256"] = Call("Hash", zip);
        Assert.Contains("清单外文件", Programs.Refusal(() => Call("InstallPatch", zip, manifest, patch, root, null)));
        // Neither refusal moves current.txt off 1.0.33.
        Assert.Equal("1.0.33", Read("current.txt"));
    }

    /// <summary>
    /// Reads byte by byte, appending each byte as a char, until the text ends with CRLF CRLF, which
    /// closes an HTTP header block.
    /// </summary>
    static void ReadHead(Stream stream) {
        for (string head = ""; !head.EndsWith("\r\n\r\n"); head += (char)stream.ReadByte()) { }
    }
    [Fact]
    public void ADownloadShorterThanItsContentLengthIsRefused() {
        // A proxy of the test's own, which announces 100 bytes and sends 10.
        string pfx = Package("proxy.pfx");
        // openssl writes a self-signed key and certificate, then packs them into a PKCS#12 file
        // with an empty password; each command is waited on before its output is used.
        Process.Start("openssl", "req -x509 -newkey rsa:2048 -nodes -subj /CN=proxy -keyout \"" + Package("key.pem") + "\" -out \"" + Package("cert.pem") + "\"").WaitForExit();
        Process.Start("openssl", "pkcs12 -export -passout pass: -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey \"" + Package("key.pem") + "\" -in \"" + Package("cert.pem") + "\" -out \"" + pfx + "\"").WaitForExit();
        // Port 0 lets the system pick a free port, which is read from LocalEndpoint when the proxy
        // address is built.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(() => {
            using (TcpClient client = listener.AcceptTcpClient()) {
                NetworkStream plain = client.GetStream();
                // Reads the CONNECT request and answers 200, after which the same socket carries
                // the client's TLS session.
                ReadHead(plain);
                byte[] connected = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                plain.Write(connected, 0, connected.Length);
                using (var tls = new SslStream(plain)) {
                    // Serves TLS 1.2 with the self-signed certificate, requiring no client
                    // certificate and skipping revocation checks.
                    tls.AuthenticateAsServer(new X509Certificate2(pfx, ""), false, SslProtocols.Tls12, false);
                    ReadHead(tls);
                    // The header claims 100 bytes but only 10 follow before the streams close, and
                    // PackageDownload must refuse that.
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n0123456789");
                    tls.Write(reply, 0, reply.Length);
                }
            }
        });
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        // Accepting every server certificate lets the self-signed one pass; the callback is
        // cleared again in finally.
        ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
        try {
            Assert.Contains("下载不完整", Programs.Refusal(() => Call("PackageDownload", "https://api.renlelia.example/releases/Renlelia-1.0.34.zip", Package("download.zip"))));
        } finally {
            ServicePointManager.ServerCertificateValidationCallback = null;
            listener.Stop();
        }
    }

    [Fact]
    public void PruningRemovesAnOlderCompleteReleaseAndKeepsCurrentPreviousAndProfiles() {
        // Adds three older releases beside the installed 1.0.33, gives 1.0.32 a Data folder and
        // names 1.0.31 in previous.txt.
        foreach (string version in new[] { "1.0.30", "1.0.31", "1.0.32" }) Programs.Release(root, version);
        Directory.CreateDirectory(Path.Combine(root, "releases", "1.0.32", "Data"));
        File.WriteAllText(Path.Combine(root, "previous.txt"), "1.0.31");
        Call("PruneInstalled", root);
        string[] left = Directory.GetDirectories(Path.Combine(root, "releases"));
        Array.Sort(left);
        // Only 1.0.30 goes: 1.0.31 is previous, 1.0.33 is current and 1.0.32 holds a Data folder.
        Assert.Equal(new[] { "1.0.31", "1.0.32", "1.0.33" }, Array.ConvertAll(left, Path.GetFileName));
    }
}
