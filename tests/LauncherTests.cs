/*
 * Runs RenleliaBrowser.exe under Mono in two layouts: a dev folder with its backend beside it, and
 * a release folder under root/releases/1.0.33 with current.txt at the root.
 * Application/desktxp.exe writes its working folder and arguments to launch.txt, so the tests read
 * the profile folder and start page the launcher passed. HOME is a temporary folder, so Python is
 * found only when a test links it there.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

// RenleliaBrowser.exe run as a process, with HOME set to a folder of the test's, where Python is
// linked only when a test wants it.
public class LauncherTests {
    readonly string home = Programs.TempFolder();

    static string Layout(string folder) {
        Directory.CreateDirectory(Path.Combine(folder, "Application"));
        File.Copy(Programs.Build("RenleliaBrowser.exe"), Path.Combine(folder, "RenleliaBrowser.exe"));
        File.Copy(Programs.Build("Application/desktxp.exe"), Path.Combine(folder, "Application", "desktxp.exe"));
        return folder;
    }
    Process Start(string folder) { return Programs.Run(Path.Combine(folder, "RenleliaBrowser.exe"), "", "HOME", home); }
    /// <summary>
    /// Finds processes whose /proc command line contains the script path and kills them. Any
    /// process that ends or cannot be read meanwhile is ignored. This is needed because the backend
    /// is still answering after the launcher has exited.
    /// </summary>
    static void StopBackend(string script) {
        foreach (string process in Directory.GetDirectories("/proc"))
            try { if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains(script)) Process.GetProcessById(int.Parse(Path.GetFileName(process))).Kill(); } catch { }
    }

    [Fact]
    public void DevLayoutStartsTheBackendAndOpensItsWelcomePage() {
        string dev = Layout(Programs.TempFolder()), python = Path.Combine(home, ".cache/codex-runtimes/codex-primary-runtime/dependencies/python/python.exe");
        Programs.CopyFolder(Programs.Build("backend"), Path.Combine(dev, "backend"));
        Directory.CreateDirectory(Path.GetDirectoryName(python));
        // Links the system python3 at the python.exe path under HOME, where the dev layout looks
        // for Python.
        Process.Start("ln", "-s /usr/bin/python3 \"" + python + "\"").WaitForExit();
        try {
            Programs.Exited(Start(dev));
            string[] record = Programs.Record(Path.Combine(dev, "Application"));
            Assert.Contains("--user-data-dir=" + Path.Combine(dev, "Data"), record);
            Assert.Contains("http://localhost:19480/welcome", record);
            // This runs after the launcher has exited, so it shows the backend it started keeps
            // serving on port 19480.
            using (var web = new WebClient()) Assert.Contains("own-local-backend", web.DownloadString("http://127.0.0.1:19480/health"));
        } finally { StopBackend(Path.Combine(dev, "backend", "server.py")); }
    }

    [Fact]
    public void ReleaseLayoutOpensTheServiceWithTheSharedProfileAndStartsTheUpdater() {
        // With the release two levels below root, the expected Data folder is root/Data, shared by
        // every release. The dev layout above expects Data inside its own folder.
        string root = Programs.TempFolder(), release = Layout(Path.Combine(root, "releases", "1.0.33"));
        File.WriteAllText(Path.Combine(root, "current.txt"), "1.0.33");
        File.WriteAllText(Path.Combine(release, "backend-origin.txt"), "https://api.renlelia.example");
        // Update.exe is another desktxp.exe copy, so its launch.txt lands in the release folder.
        // Element 1 of that record is its first argument.
        File.Copy(Programs.Build("Application/desktxp.exe"), Path.Combine(release, "Update.exe"));
        Programs.Exited(Start(release));
        string[] record = Programs.Record(Path.Combine(release, "Application"));
        Assert.Contains("--user-data-dir=" + Path.Combine(root, "Data"), record);
        Assert.Contains("https://api.renlelia.example/welcome", record);
        Assert.Equal("--quiet", Programs.Record(release)[1]);
    }

    /// <summary>
    /// The first three rows are refused origins: plain http, one with a path, and one with a user
    /// part. "no browser" deletes desktxp.exe, and "no Python" runs without the HOME link. Each row
    /// names the message box caption it expects.
    /// </summary>
    [Theory]
    [InlineData("http://example.test", "Browser Launcher")]
    [InlineData("https://host/path", "Browser Launcher")]
    [InlineData("https://user@host", "Browser Launcher")]
    [InlineData("no browser", "Native browser")]
    [InlineData("no Python", "Local backend")]
    public void RefusesWithItsMessageAndStartsNothing(string setting, string caption) {
        string dev = Layout(Programs.TempFolder());
        if (setting.StartsWith("http")) File.WriteAllText(Path.Combine(dev, "backend-origin.txt"), setting);
        if (setting == "no browser") File.Delete(Path.Combine(dev, "Application", "desktxp.exe"));
        Process p = Start(dev);
        Programs.Answer(caption, "OK");
        Programs.Exited(p);
        Assert.False(File.Exists(Path.Combine(dev, "Application", "launch.txt")));
    }
}
