/*
 * Reads an optional backend address from backend-origin.txt, validates it, and makes sure the
 * default local backend passes its health check, starting backend/server.py with a fixed Python
 * runtime and polling until it answers. It then opens Application/desktxp.exe at the backend's
 * /welcome page, with its profile stored under a Data folder. Update.exe and BrandWindows.exe are
 * started hidden afterwards when present. Each failed check before the browser launch shows a
 * message box and returns, so nothing further starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
class Launcher {
    /// <summary>
    /// Default local address; comparisons against this same literal decide whether plain HTTP is
    /// allowed and whether the local server may be auto-started.
    /// </summary>
    private static string backend = "http://localhost:19480";
    private class TimedClient : WebClient {
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            // Caps each request at 5000 ms so an unreachable backend makes Healthy return false
            // instead of hanging the launcher.
            request.Timeout = 5000;
            return request;
        }
    }
    private static bool Healthy() {
        try {
            using (WebClient client = new TimedClient()) {
                string body = client.DownloadString(backend + "/health");
                // Any exception, such as a timeout or refused connection, counts as unhealthy, and
                // a reply counts only if its body contains the marker text.
                return body.Contains("own-local-backend");
            }
        } catch {
            return false;
        }
    }
    [STAThread]
    private static void Main() {
        string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        string originPath = Path.Combine(root, "backend-origin.txt");
        // Trailing slashes are trimmed so that appending "/health" or "/welcome" gives a single
        // slash.
        if (File.Exists(originPath)) backend = File.ReadAllText(originPath).Trim().TrimEnd('/');
        Uri parsedBackend;
        // Only a bare origin passes: the path must be "/" with no query, fragment or user info,
        // and any address other than the exact default must use https.
        if (!Uri.TryCreate(backend, UriKind.Absolute, out parsedBackend) || (backend != "http://localhost:19480" && parsedBackend.Scheme != "https") || parsedBackend.AbsolutePath != "/" || parsedBackend.Query != "" || parsedBackend.Fragment != "" || parsedBackend.UserInfo != "") {
            MessageBox.Show("Invalid backend address. A remote service must use HTTPS.", "Browser Launcher"); return;
        }
        string browser = Path.Combine(root, "Application", "desktxp.exe");
        if (!File.Exists(browser)) { MessageBox.Show("Missing Application/desktxp.exe. Keep the application folder together.", "Native browser"); return; }
        string dataRoot = root;
        DirectoryInfo parent = Directory.GetParent(root);
        // For a layout like App\releases\v2 with App\current.txt present, the profile goes in
        // App\Data so every release shares it.
        if (parent != null && parent.Name == "releases" && File.Exists(Path.Combine(parent.Parent.FullName, "current.txt"))) dataRoot = parent.Parent.FullName;
        Directory.CreateDirectory(Path.Combine(dataRoot, "Data"));
        if (backend == "http://localhost:19480" && !Healthy()) {
            string python = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache", "codex-runtimes", "codex-primary-runtime", "dependencies", "python", "python.exe");
            if (!File.Exists(python)) { MessageBox.Show("Python runtime is missing. Install Python 3 and run backend/server.py first.", "Local backend"); return; }
            ProcessStartInfo serverStart = new ProcessStartInfo(python, "\"" + Path.Combine(root, "backend", "server.py") + "\"");
            serverStart.WorkingDirectory = root;
            serverStart.UseShellExecute = false;
            serverStart.CreateNoWindow = true;
            serverStart.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(serverStart);
            // Polls up to 40 times with 250 ms pauses, about ten seconds plus request time, then
            // checks once more before giving up.
            for (int attempt = 0; attempt < 40 && !Healthy(); attempt++) Thread.Sleep(250);
            if (!Healthy()) { MessageBox.Show("The local backend could not start on port 19480.", "Local backend"); return; }
        }
        ProcessStartInfo start = new ProcessStartInfo(browser, "--user-data-dir=\"" + Path.Combine(dataRoot, "Data") + "\" --enable-features=SideBySide,WhatsNewForceEnabled --no-first-run --no-default-browser-check " + backend + "/welcome");
        start.WorkingDirectory = Path.GetDirectoryName(browser);
        start.UseShellExecute = true;
        Process.Start(start);
        string update = Path.Combine(root, "Update.exe");
        // The updater runs only in the releases layout, where dataRoot differs from root.
        if (dataRoot != root && File.Exists(update)) {
            ProcessStartInfo refresh = new ProcessStartInfo(update, "--quiet");
            refresh.UseShellExecute = false; refresh.CreateNoWindow = true; refresh.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(refresh);
        }
        string brand = Path.Combine(root, "BrandWindows.exe");
        if (File.Exists(brand)) {
            ProcessStartInfo branding = new ProcessStartInfo(brand, "\"" + root + "\"");
            branding.UseShellExecute = false; branding.CreateNoWindow = true; branding.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(branding);
        }
    }
}
