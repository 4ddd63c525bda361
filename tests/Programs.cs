using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reaches the programs that build.sh made: their private members by reflection, or the programs
// themselves as processes under Mono, with xdotool answering their message boxes.
static class Programs {
    public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    public static string Build(string name) { return Path.Combine(Repo, "build", name); }

    public static object Call(string program, string method, params object[] args) {
        MethodInfo m = Assembly.LoadFrom(Build(program)).GetType("ReleaseTools").GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
        try { return m.Invoke(null, args); } catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
    }
    public static string Refusal(Action action) { return Assert.ThrowsAny<Exception>(action).Message; }

    public static string TempFolder() {
        string path = Path.Combine(Path.GetTempPath(), "renlelia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
    public static void CopyFolder(string from, string to) {
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
        }
    }
    // A complete release folder of the package that build.sh made, under another version.
    public static string Release(string root, string version) {
        string folder = Path.Combine(root, "releases", version);
        CopyFolder(Build("package"), folder);
        File.WriteAllText(Path.Combine(folder, "version.txt"), version);
        return folder;
    }
    public static void Zip(string folder, string zip, params string[] only) {
        using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
                string name = file.Substring(folder.Length + 1);
                if (only.Length == 0 || Array.IndexOf(only, name) >= 0) z.CreateEntryFromFile(file, name);
            }
    }
    public static string Signed(byte[] payload) {
        var openssl = new ProcessStartInfo("openssl", "dgst -sha256 -sign \"" + Path.Combine(Repo, "stubs", "release-key.pem") + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (Process p = Process.Start(openssl)) {
            p.StandardInput.BaseStream.Write(payload, 0, payload.Length); p.StandardInput.Close();
            var signature = new MemoryStream(); p.StandardOutput.BaseStream.CopyTo(signature); p.WaitForExit();
            return Envelope(payload, signature.ToArray());
        }
    }
    public static string Envelope(byte[] payload, byte[] signature) {
        return "{\"payload\": \"" + Convert.ToBase64String(payload) + "\", \"signature\": \"" + Convert.ToBase64String(signature) + "\"}";
    }

    public static Process Run(string exe, string args, params string[] environment) {
        var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false };
        for (int i = 0; i < environment.Length; i += 2) start.EnvironmentVariables[environment[i]] = environment[i + 1];
        return Process.Start(start);
    }
    public static void Exited(Process p) { Assert.True(p.WaitForExit(60000), "the program did not end"); }
    static string Xdotool(string args) {
        using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })) {
            string output = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return output.Trim();
        }
    }
    // The visible window of that name (a message box's caption, a label's text or a button's), or
    // null. xdotool's own --name search does not match Chinese names, so each name is compared here.
    static string Window(string name) {
        foreach (string id in Xdotool("search --onlyvisible --name .").Split('\n'))
            if (id != "" && Xdotool("getwindowname " + id) == name) return id;
        return null;
    }
    // Waits for the window to show.
    public static void WaitFor(string window) {
        for (int i = 0; i < 120 && Window(window) == null; i++) Thread.Sleep(250);
        Assert.True(Window(window) != null, "no window " + window);
        Thread.Sleep(500);
    }
    // Waits for the window, then presses the button of that name.
    public static void Answer(string window, string button) {
        WaitFor(window);
        Xdotool("mousemove --sync --window " + Window(button) + " 8 8 click 1");
    }
    // What the browser stand-in recorded in that folder: its working folder, then its arguments.
    public static string[] Record(string folder) {
        string path = Path.Combine(folder, "launch.txt");
        for (int i = 0; i < 60 && !File.Exists(path); i++) Thread.Sleep(250);
        Thread.Sleep(250);
        return File.Exists(path) ? File.ReadAllText(path).Split('\n') : null;
    }
}
