/*
 * Drives Setup.exe methods through Programs.Call against fresh temporary folders and checks the
 * resulting layout: a versioned folder under releases, the current.txt and previous.txt pointer
 * files, and a launcher at the root. The refusal tests each build one slightly wrong input, such
 * as an altered signed payload, an extra zip entry, a changed staged file or an already installed
 * version. Each then asserts that the text caught by Programs.Refusal contains the expected
 * message fragment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

public class SetupTests {
    /// <summary>
    /// Sends the method name and its arguments to Setup.exe through Programs.Call and returns the
    /// result as a plain object.
    /// </summary>
    static object Call(string method, params object[] args) { return Programs.Call("Setup.exe", method, args); }
    static string Read(string root, string name) { return File.ReadAllText(Path.Combine(root, name)); }

    [Fact]
    public void InstallsIntoANewFolderAndASecondRunOnlyRewritesTheLauncher() {
        // The assertions below expect the embedded install to produce version 1.0.33, so its files
        // should land in releases/1.0.33.
        string root = Programs.TempFolder(), release = Path.Combine(root, "releases", "1.0.33");
        Call("InstallEmbedded", root);
        Assert.Equal("1.0.33", Read(root, "current.txt"));
        // Compares every file of the built package tree byte for byte with its counterpart in the
        // release folder; the relative path is the full path minus the package folder and its
        // separator, hence Length + 1.
        foreach (string file in Directory.GetFiles(Programs.Build("package"), "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(release, file.Substring(Programs.Build("package").Length + 1))));
        Assert.Equal(File.ReadAllBytes(Programs.Build("Renlelia.exe")), File.ReadAllBytes(Path.Combine(root, "Renlelia.exe")));

        // Damaging the root launcher and deleting Update.exe from the release set up the second
        // run, which must rewrite the launcher but leave the deleted release file gone.
        File.WriteAllText(Path.Combine(root, "Renlelia.exe"), "old");
        File.Delete(Path.Combine(release, "Update.exe"));
        Call("InstallEmbedded", root);
        Assert.Equal(File.ReadAllBytes(Programs.Build("Renlelia.exe")), File.ReadAllBytes(Path.Combine(root, "Renlelia.exe")));
        Assert.False(File.Exists(Path.Combine(release, "Update.exe")));
        // Reinstalling the same version writes no previous.txt.
        Assert.False(File.Exists(Path.Combine(root, "previous.txt")));
    }

    [Fact]
    public void AnOlderCurrentReleaseBecomesPrevious() {
        string root = Programs.TempFolder();
        // Lays out a 1.0.32 release and points current.txt at it, so the install finds an older
        // current version.
        Programs.Release(root, "1.0.32");
        File.WriteAllText(Path.Combine(root, "current.txt"), "1.0.32");
        Call("InstallEmbedded", root);
        Assert.Equal("1.0.33", Read(root, "current.txt"));
        Assert.Equal("1.0.32", Read(root, "previous.txt"));
        // The older release stays on disk; only the pointer files change.
        Assert.True(File.Exists(Path.Combine(root, "releases", "1.0.32", "RenleliaBrowser.exe")));
    }

    [Fact]
    public void VerifyRefusesAPayloadChangedAfterSigningAndAnUnplainVersion() {
        byte[] payload = File.ReadAllBytes(Programs.Build("manifest.json"));
        // Swapping 1.0.33 for 1.0.99 inside the signed bytes keeps the old signature, which must
        // then fail to match.
        byte[] changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("1.0.33", "1.0.99"));
        Assert.Contains("签名无效", Programs.Refusal(() => Call("Verify", Programs.Envelope(changed, File.ReadAllBytes(Programs.Build("manifest.sig"))))));
        // This payload is properly signed through Programs.Signed, so the refusal must come from
        // the version 1.02.3, whose middle part has a leading zero and differs from the 1.2.3 in
        // the url.
        byte[] padded = Encoding.UTF8.GetBytes("{\"version\": \"1.02.3\", \"url\": \"https://api.renlelia.example/releases/Renlelia-1.2.3.zip\"}");
        Assert.Contains("版本格式不正确", Programs.Refusal(() => Call("Verify", Programs.Signed(padded))));
    }

    [Theory]
    [InlineData("notes.txt", "不允许的文件")]
    [InlineData("Application/../Update.exe", "路径无效")]
    [InlineData("version.txt", "重复文件")]
    public void ExtractFilesRefusesABadEntry(string entry, string refusal) {
        string folder = Programs.TempFolder(), zip = Path.Combine(folder, "client.zip");
        File.Copy(Programs.Build("client.zip"), zip);
        // Adds one entry holding the text 1.0.33 to a copy of the built client zip: a name that is
        // not allowed, a path climbing out with .., or a second version.txt.
        using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Update)) using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write("1.0.33");
        Assert.Contains(refusal, Programs.Refusal(() => Call("ExtractFiles", zip, Path.Combine(folder, "stage"))));
    }

    [Fact]
    public void ValidateInstalledRefusesAMissingFileAndAnotherOrigin() {
        string stage = Programs.Release(Programs.TempFolder(), "1.0.33");
        // The staged release names a different backend origin, which must be refused before any
        // file is removed.
        File.WriteAllText(Path.Combine(stage, "backend-origin.txt"), "https://updates.example");
        Assert.Contains("服务地址不匹配", Programs.Refusal(() => Call("ValidateInstalled", stage)));
        // Removing a required file from the versioned Application folder gives the second refusal.
        File.Delete(Path.Combine(stage, "Application", "145.1.2.3", "resources.pak"));
        Assert.Contains("缺少必需文件", Programs.Refusal(() => Call("ValidateInstalled", stage)));
    }

    [Fact]
    public void PublishStageRefusesAnInstalledVersion() {
        string root = Programs.TempFolder(), stage = Programs.Release(Programs.TempFolder(), "1.0.33");
        // The same version is already installed under root, so publishing a stage of it must be
        // refused.
        Programs.Release(root, "1.0.33");
        var manifest = new Dictionary<string, object> { { "version", "1.0.33" } };
        Assert.Contains("该版本已安装", Programs.Refusal(() => Call("PublishStage", stage, manifest, root, false, null)));
    }
}
