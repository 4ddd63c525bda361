/*
 * Installs a signed release, embedded as resources, into a versioned folder under an install root,
 * then switches a pointer file to that folder. The window runs InstallEmbedded on a worker thread.
 * InstallEmbedded checks the RSA signature on the embedded manifest, then hands the embedded zip
 * to Install, which checks the zip's hash, extracts it into a stage folder and validates its
 * contents. PublishStage then moves the stage to releases/<version>, records previous.txt,
 * rewrites current.txt in one rename and prunes older releases. A session-wide named mutex keeps
 * installs and patches from overlapping. The patch path rebuilds a release from a partial zip plus
 * files taken from the installed version, and checks every file against its hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

class ReleaseTools {
    /// <summary>
    /// One serializer is shared for both the signed envelope and the manifest decoded from its
    /// payload.
    /// </summary>
    static JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Expected content of backend-origin.txt in every release: ValidateInstalled rejects a stage
    /// whose file differs, and PruneInstalled only deletes folders whose file matches.
    /// </summary>
    const string Origin = "https://api.renlelia.example";
    /// <summary>
    /// Public key in XML form, imported fresh on each Verify call; a manifest passes only if its
    /// signature was made with the matching private key.
    /// </summary>
    const string PublicKey = "<RSAKeyValue><Modulus>vojrNNM+5tdRrmndhvzzx5hZPgySnXBryLWfO2MPvxq1LsQKa6Qdoi8sjOFXP5vgOTv55ieVxAYN9rMuGK/OwugXzvrQgxvy+xkIJT0M9WoeI7li+vhq65KxXGSyNwsoZGwmQhZuTx2HsD+e85/p4k3NAr6nb03xGVOTFLdnFmehHaM1btt6OmzpUGrqmYO1iEPRpXyv7qnYkjaiN6wwkb0i1sfIVHLtX4NG7p2kaYin9y3cFQNCbAafG7FNFGyHzr8WFSuBcf70EVCemMZDHVug4lPff8CrLAW9Ixa0R0mohykkuDChJrvHnXDEIYl1H6bUH9QB060AfRBU+JSUPQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Pointer calls this with flags 1 (replace existing) and 8 (write through); SetLastError lets
    /// a failure surface as a Win32Exception with the real error code.
    /// </summary>
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool MoveFileEx(string source, string target, int flags);
    /// <summary>
    /// Shown in the window, and returned by InstalledVersion when current.txt is missing or does
    /// not parse as a version.
    /// </summary>
    const string VersionText = "1.0.33";

    /// <summary>
    /// Single install dialog; the folder box starts at Root() and is read-only, so only the browse
    /// dialog can change it.
    /// </summary>
    class SetupWindow : Form {
        TextBox folder;
        Button install;
        Button browse;
        Button cancel;
        Label status;
        ProgressBar progress;
        /// <summary>
        /// installing blocks closing while the worker runs; completed turns the install button into
        /// a launch button.
        /// </summary>
        bool installing;
        bool completed;
        public SetupWindow() {
            Text = "安装淘小丫浏览器";
            ClientSize = new Size(620, 350);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei", 10F);
            Controls.Add(new Label { Text = "安装淘小丫浏览器", Font = new Font("Microsoft YaHei", 20F, FontStyle.Bold), Location = new Point(28, 25), AutoSize = true });
            Controls.Add(new Label { Text = "版本 " + VersionText + " · 安装完成后生成桌面快捷方式", Location = new Point(30, 82), AutoSize = true });
            Controls.Add(new Label { Text = "安装位置", Location = new Point(30, 125), AutoSize = true });
            folder = new TextBox();
            folder.SetBounds(30, 151, 455, 30);
            folder.Text = Root();
            folder.ReadOnly = true;
            Controls.Add(folder);
            browse = new Button();
            browse.Text = "更改…";
            browse.SetBounds(495, 148, 95, 35);
            browse.Click += delegate {
                using (FolderBrowserDialog d = new FolderBrowserDialog()) {
                    d.Description = "选择安装目录";
                    d.SelectedPath = folder.Text;
                    if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath;
                }
            };
            Controls.Add(browse);
            status = new Label();
            status.SetBounds(30, 202, 560, 54);
            status.Text = "安装到所选目录；已有版本会更新，账户和浏览资料会保留。";
            Controls.Add(status);
            progress = new ProgressBar();
            progress.SetBounds(30, 258, 560, 12);
            progress.Visible = false;
            Controls.Add(progress);
            install = new Button();
            install.Text = "立即安装";
            install.SetBounds(365, 292, 125, 38);
            // The same handler has two roles: before success it installs, after success it
            // launches the root launcher and closes.
            install.Click += async delegate {
                if (completed) {
                    Process.Start(new ProcessStartInfo(Path.Combine(folder.Text, "Renlelia.exe")) { UseShellExecute = true });
                    Close();
                    return;
                }
                installing = true;
                install.Enabled = false;
                browse.Enabled = false;
                // All three buttons are disabled so the folder cannot change mid-install; the
                // FormClosing handler covers closing from the title bar.
                cancel.Enabled = false;
                progress.Visible = true;
                progress.Style = ProgressBarStyle.Marquee;
                status.Text = "正在安装，请稍候…";
                try {
                    // The folder text is copied to a local before Task.Run, so the worker never
                    // reads the UI control.
                    string chosen = folder.Text;
                    // File and signature work runs off the UI thread; after the await the handler
                    // is back on the UI thread, so the COM shortcut call and the label updates run
                    // there.
                    await Task.Run(() => InstallEmbedded(chosen));
                    Shortcut(chosen);
                    completed = true;
                    status.Text = "安装完成，已创建桌面“淘小丫浏览器”快捷方式。";
                    install.Text = "立即打开";
                    cancel.Text = "完成";
                } catch (Exception ex) {
                    status.Text = "安装未完成：" + ex.Message;
                } finally {
                    installing = false;
                    install.Enabled = true;
                    cancel.Enabled = true;
                    // After success, browse stays disabled because the launch button opens the
                    // folder that was just installed.
                    browse.Enabled = !completed;
                    progress.Style = ProgressBarStyle.Blocks;
                    progress.Value = completed ? 100 : 0;
                }
            };
            Controls.Add(install);
            cancel = new Button();
            cancel.Text = "取消";
            cancel.SetBounds(500, 292, 90, 38);
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);
            FormClosing += delegate(object s, FormClosingEventArgs e) { if (installing) e.Cancel = true; };
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException when the key is absent, so a missing manifest field aborts the
    /// operation; a null value becomes an empty string.
    /// </summary>
    static string Get(Dictionary<string, object> d, string key) { return Convert.ToString(d[key]); }
    /// <summary>
    /// Returns a 64-character lowercase hex SHA-256 with no dashes, the form that manifest "sha256"
    /// values and patch "files" values are compared against.
    /// </summary>
    static string Hash(string p) { using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(p)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// The envelope holds Base64 "payload" and "signature"; the signature is checked over the raw
    /// payload bytes before they are parsed, so every manifest field comes from signed data.
    /// </summary>
    static Dictionary<string, object> Verify(string text) {
        Dictionary<string, object> signed = Json.Deserialize<Dictionary<string, object>>(text);
        byte[] payload = Convert.FromBase64String(Get(signed, "payload"));
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            // PersistKeyInCsp is false so the imported key is not kept in a key container.
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(PublicKey);
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(Get(signed, "signature")))) throw new Exception("更新签名无效，已停止。");
        }
        Dictionary<string, object> manifest = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
        Version version;
        // Round-trip check: "1.0.33" passes, but "1.00.33" parses and prints as "1.0.33", so it is
        // rejected; this keeps the version exact, because it is used as a folder name and compared
        // with current.txt.
        if (!Version.TryParse(Get(manifest, "version"), out version) || version.ToString() != Get(manifest, "version")) throw new Exception("版本格式不正确。");
        ValidateUrl(Get(manifest, "url"));
        return manifest;
    }
    /// <summary>
    /// The Uri constructor throws on malformed text; the URL must be https, use the fixed host and
    /// default port, have no user info, and have a path under /releases/.
    /// </summary>
    static void ValidateUrl(string text) {
        Uri u = new Uri(text);
        if (u.Scheme != "https" || u.Host != "api.renlelia.example" || !u.IsDefaultPort || u.UserInfo != "" || !u.AbsolutePath.StartsWith("/releases/")) throw new Exception("更新地址无效。");
    }
    static string PackageUrl(string url) {
        ValidateUrl(url); Uri u = new Uri(url);
        // Only a full package name with a three-part version, or a patch name of the form from-to,
        // is accepted; the file name is moved onto the download host, and since AbsolutePath
        // excludes the query, any query is dropped.
        if (Regex.IsMatch(u.AbsolutePath, @"^/releases/Renlelia-(?:[0-9]+\.[0-9]+\.[0-9]+\.zip|Patch-[0-9]+\.[0-9]+\.[0-9]+-to-[0-9]+\.[0-9]+\.[0-9]+\.zip)$")) return "https://downloads.renlelia.example/" + u.AbsolutePath.Substring("/releases/".Length);
        throw new Exception("更新包地址无效。");
    }
    /// <summary>
    /// Returns the first patch whose "from" equals the installed version and whose release folder
    /// still has version.txt, or null when there is no "patches" key or nothing matches. Every
    /// entry checked before the match is validated, and a malformed one throws instead of being
    /// skipped.
    /// </summary>
    static Dictionary<string, object> SelectPatch(Dictionary<string, object> manifest, string root) {
        object all;
        if (!manifest.TryGetValue("patches", out all)) return null;
        foreach (object item in (System.Collections.IEnumerable)all) {
            Dictionary<string, object> patch = item as Dictionary<string, object>;
            if (patch == null) throw new Exception("补丁信息无效。");
            string from = Get(patch, "from"); Version parsed;
            if (!Version.TryParse(from, out parsed) || parsed.ToString() != from) throw new Exception("补丁版本无效。");
            ValidateUrl(Get(patch, "url"));
            if (from == InstalledVersion(root) && File.Exists(Path.Combine(root, "releases", from, "version.txt"))) return patch;
        }
        return null;
    }
    static void InstallPatch(string zip, Dictionary<string,object> manifest, Dictionary<string,object> patch, string root, Action<string> report) {
        using (Mutex mutex = new Mutex(false, @"Local\RenleliaInstall")) {
            if (!mutex.WaitOne(0)) throw new Exception("另一个安装或更新正在进行。");
            string stage = null;
            try {
                if (report != null) report("正在校验补丁…");
                if (Hash(zip) != Get(patch, "sha256")) throw new Exception("补丁校验失败。");
                string from = Get(patch, "from");
                // The installed version is read again while holding the mutex, because current.txt
                // may have changed since the patch was selected.
                if (InstalledVersion(root) != from) throw new Exception("本机版本已改变。");
                string oldDir = Path.Combine(root, "releases", from);
                Dictionary<string, object> files = (Dictionary<string, object>)patch["files"];
                // The file list must name between 1 and 10000 files.
                if (files.Count == 0 || files.Count > 10000) throw new Exception("补丁文件清单无效。");
                HashSet<string> allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each key must pass SafeName and be unique ignoring case, matching Windows name
                // comparison; each value must be 64 characters, the length of a hex SHA-256.
                foreach (KeyValuePair<string, object> pair in files) { SafeName(pair.Key); if (!allowed.Add(pair.Key) || Get(files, pair.Key).Length != 64) throw new Exception("补丁文件清单无效。"); }
                // The stage sits inside releases, so the later Directory.Move stays on the same
                // volume.
                stage = Path.Combine(root, "releases", "stage-" + Guid.NewGuid().ToString("N"));
                if (report != null) report("正在解压补丁…");
                ExtractFiles(zip, stage);
                foreach (string path in Directory.GetFiles(stage, "*", SearchOption.AllDirectories)) {
                    // The relative name is recovered by removing the stage prefix and its
                    // separator, then converted to forward slashes to match the manifest keys.
                    string name = path.Substring(stage.Length + 1).Replace('\\', '/');
                    if (!allowed.Contains(name)) throw new Exception("补丁包含清单外文件。");
                }
                if (report != null) report("正在复用本机文件并校验新版本…");
                long total=0; foreach (KeyValuePair<string,object> pair in files) {
                    string target = Path.Combine(stage, pair.Key.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(target)) {
                        string source = Path.Combine(oldDir, pair.Key.Replace('/', Path.DirectorySeparatorChar));
                        // Walks from the source file up through each parent to oldDir and rejects
                        // any reparse point, so reused files come from inside the old release.
                        // GetAttributes throws if the source is missing, which aborts the patch.
                        for (string current = source; current.Length >= oldDir.Length; current = Path.GetDirectoryName(current)) {
                            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new Exception("本机文件路径无效。");
                            if (current == oldDir) break;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source, target, false);
                    }
                    // The running total of final file sizes is capped at 2,000,000,000 bytes, the
                    // same cap ExtractFiles uses.
                    total += new FileInfo(target).Length;
                    if (total > 2000000000L || Hash(target) != Convert.ToString(pair.Value)) throw new Exception("本机文件或补丁内容不匹配。");
                }
                ValidateInstalled(stage);
                // stage is set to null only after a successful publish, so the finally block does
                // not delete a folder that now lives at releases/<version>.
                PublishStage(stage, manifest, root, true, report); stage = null;
            } finally { if (stage != null && Directory.Exists(stage)) { try { Directory.Delete(stage, true); } catch {} } mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// BaseDirectory ends with a backslash, which is trimmed so GetParent returns the folder's
    /// parent. Example: C:\A\releases\1.0.33\ gives parent "releases", so C:\A is returned.
    /// </summary>
    static string Root() {
        string self = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        DirectoryInfo parent = Directory.GetParent(self);
        if (parent != null && parent.Name == "releases") return parent.Parent.FullName;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renlelia");
    }
    /// <summary>
    /// Writes the version to a uniquely named temp file in the same folder, then replaces
    /// current.txt in one rename, so readers see either the old content or the new content, never a
    /// partial file.
    /// </summary>
    static void Pointer(string root, string version) {
        string target = Path.Combine(root, "current.txt"), temp = Path.Combine(root, "current-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(temp, version);
        if (!MoveFileEx(temp, target, 1 | 8)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
    static void Shortcut(string root) { ShortcutIn(root, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)); }
    /// <summary>
    /// Late-binds the WScript.Shell COM object. It creates or overwrites the desktop link and
    /// deletes the older-named desktop link only when that link targets this same launcher. It also
    /// writes a link inside root that passes --rollback.
    /// </summary>
    static void ShortcutIn(string root, string desktop) {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType);
        dynamic link = shell.CreateShortcut(Path.Combine(desktop, "淘小丫浏览器.lnk"));
        link.TargetPath = Path.Combine(root, "Renlelia.exe"); link.WorkingDirectory = root; link.Save();
        string legacyLink = Path.Combine(desktop, "淘小丫浏览器（服务器版）.lnk");
        if (File.Exists(legacyLink)) { dynamic legacy = shell.CreateShortcut(legacyLink); if (string.Equals(Path.GetFullPath((string)legacy.TargetPath), Path.GetFullPath(Path.Combine(root,"Renlelia.exe")), StringComparison.OrdinalIgnoreCase)) File.Delete(legacyLink); }
        dynamic rollback = shell.CreateShortcut(Path.Combine(root, "回退上一版本.lnk"));
        rollback.TargetPath = Path.Combine(root, "Renlelia.exe"); rollback.Arguments = "--rollback"; rollback.Save();
    }
    /// <summary>
    /// Reads three resources: release.json, client.zip and Bootstrap.exe. Nothing besides the root
    /// folder is written until the manifest passes Verify.
    /// </summary>
    static void InstallEmbedded(string root) {
        Directory.CreateDirectory(root);
        string tempZip = Path.Combine(root, "setup-" + Guid.NewGuid().ToString("N") + ".zip");
        Assembly asm = Assembly.GetExecutingAssembly(); string json;
        using (StreamReader r = new StreamReader(asm.GetManifestResourceStream("release.json"))) json = r.ReadToEnd();
        Dictionary<string, object> manifest = Verify(json);
        // Reinstalling the same version: when current.txt already names the manifest version and
        // that release has its top-level executable, only the launcher is rewritten. Otherwise
        // PublishStage would refuse, because the folder already exists.
        if (File.Exists(Path.Combine(root, "current.txt"))) { string cur = File.ReadAllText(Path.Combine(root, "current.txt")).Trim(); if (cur == Get(manifest, "version") && File.Exists(Path.Combine(root, "releases", cur, "RenleliaBrowser.exe"))) { using (Stream s=asm.GetManifestResourceStream("Bootstrap.exe"))using(FileStream f=File.Create(Path.Combine(root,"Renlelia.exe")))s.CopyTo(f); return; } }
        // The temp zip gets a unique name under root and is deleted in the finally block whether
        // or not the install succeeds.
        using (Stream z = asm.GetManifestResourceStream("client.zip")) using (FileStream f = File.Create(tempZip)) z.CopyTo(f);
        // shortcuts is false because the window calls Shortcut itself after the await.
        try { Install(tempZip, manifest, root, false); using (Stream s=asm.GetManifestResourceStream("Bootstrap.exe"))using(FileStream f=File.Create(Path.Combine(root,"Renlelia.exe")))s.CopyTo(f); } finally { File.Delete(tempZip); }
    }
    /// <summary>
    /// Deletes old release folders other than the current and previous ones, and only when a folder
    /// is a complete release for this origin, is not running, holds no profile folders and contains
    /// no reparse points. A folder that fails to delete is skipped.
    /// </summary>
    static void PruneInstalled(string root) {
        string releases = Path.GetFullPath(Path.Combine(root, "releases"));
        if (!Directory.Exists(releases)) return;
        string current = File.ReadAllText(Path.Combine(root,"current.txt")).Trim();
        string previous = File.Exists(Path.Combine(root,"previous.txt")) ? File.ReadAllText(Path.Combine(root,"previous.txt")).Trim() : "";
        HashSet<string> running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // If the module path of any desktxp process cannot be read, pruning stops entirely,
        // because it cannot tell which folders are in use.
        foreach (Process process in Process.GetProcessesByName("desktxp")) {
            try { running.Add(Path.GetFullPath(process.MainModule.FileName)); } catch { return; }
        }
        foreach (string path in Directory.GetDirectories(releases)) {
            string name = Path.GetFileName(path); Version ignored;
            // Only folders whose names parse as versions are considered; stage-* folders fail
            // TryParse, so a stage in progress is never touched.
            if (!Version.TryParse(name, out ignored) || name == current || name == previous || Directory.GetParent(Path.GetFullPath(path)).FullName != releases) continue;
            if (!File.Exists(Path.Combine(path,"version.txt")) || File.ReadAllText(Path.Combine(path,"version.txt")).Trim() != name || !File.Exists(Path.Combine(path,"backend-origin.txt")) || File.ReadAllText(Path.Combine(path,"backend-origin.txt")).Trim() != Origin || !File.Exists(Path.Combine(path,"Application","desktxp.exe"))) continue;
            // The trailing separator keeps a process under 1.0.3 from matching folder 1.0.33.
            bool busy=false; foreach (string exe in running) if (exe.StartsWith(Path.GetFullPath(path)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) { busy=true; break; }
            if (busy) continue;
            if ((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||Directory.Exists(Path.Combine(path,"Data"))||Directory.Exists(Path.Combine(path,"User Data"))) continue;
            bool linked=false; foreach (string sub in Directory.GetDirectories(path,"*",SearchOption.AllDirectories)) if ((File.GetAttributes(sub)&FileAttributes.ReparsePoint)!=0) { linked=true; break; }
            if (linked) continue;
            try { Directory.Delete(path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    static void Install(string zip, Dictionary<string,object> m, string root, bool shortcuts) { InstallWithProgress(zip,m,root,shortcuts,null); }
    /// <summary>
    /// The hash is checked before extraction. The inner finally removes the stage on failure; after
    /// a successful publish the stage has been moved away, so Exists is false.
    /// </summary>
    static void InstallWithProgress(string zip, Dictionary<string,object> m, string root, bool shortcuts, Action<string> report) {
        using (Mutex mutex = new Mutex(false, @"Local\RenleliaInstall")) {
            if (!mutex.WaitOne(0)) throw new Exception("另一个安装或更新正在进行。");
            try {
                if (report != null) report("正在校验更新包…"); if (Hash(zip) != Get(m, "sha256")) throw new Exception("更新包校验失败，已停止。"); Directory.CreateDirectory(root);
                string releases = Path.Combine(root, "releases"), stage = Path.Combine(releases, "stage-" + Guid.NewGuid().ToString("N"));
                try { if (report != null) report("正在解压更新文件…"); Extract(zip, stage); PublishStage(stage, m, root, shortcuts, report); }
                finally { if (Directory.Exists(stage)) { try { Directory.Delete(stage,true); } catch {} } }
            } finally { mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// The order matters: check the version, refuse an existing target, read the old pointer, move
    /// the stage, write previous.txt, then switch current.txt. If Pointer fails, the new folder is
    /// deleted and current.txt still names the old version. Pruning and shortcuts are best-effort.
    /// </summary>
    static void PublishStage(string stage, Dictionary<string,object> m, string root, bool shortcuts, Action<string> report) {
        string version = Get(m,"version"), releasesDir=Path.Combine(root,"releases"), finalDir=Path.Combine(releasesDir,version);
        // version.txt inside the package must equal the signed version, so the folder name and its
        // contents agree.
        if (File.ReadAllText(Path.Combine(stage,"version.txt")).Trim()!=version) throw new Exception("版本不匹配。");
        if (Directory.Exists(finalDir)) throw new Exception("该版本已安装；请从桌面快捷方式打开，或回退上一版本。");
        string current = File.Exists(Path.Combine(root,"current.txt")) ? File.ReadAllText(Path.Combine(root,"current.txt")).Trim() : null;
        if (report != null) report("正在安装新版本…"); Directory.Move(stage, finalDir);
        // previous.txt is written before the switch, so the rollback target is recorded as soon as
        // current.txt changes; PruneInstalled keeps both versions.
        if (current != null) File.WriteAllText(Path.Combine(root,"previous.txt"), current);
        if (report != null) report("正在启用新版本…"); try { Pointer(root,version); } catch { try { Directory.Delete(finalDir,true); } catch {} throw; }
        try { PruneInstalled(root); } catch {}
        if (shortcuts) { try { Shortcut(root); } catch {} }
    }
    /// <summary>
    /// Buffers the whole response in memory and throws as soon as the next chunk would push the
    /// length past limit; redirects are not followed.
    /// </summary>
    static byte[] Download(string url, int limit) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url); req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.AllowAutoRedirect=false; using (WebResponse resp = req.GetResponse())
        using (Stream s = resp.GetResponseStream()) using (MemoryStream m = new MemoryStream()) {
            byte[] b = new byte[65536]; int r;
            while ((r = s.Read(b, 0, b.Length)) > 0) { if (m.Length + r > limit) throw new Exception("下载内容过大。"); m.Write(b,0,r); }
            return m.ToArray();
        }
    }
    static void PackageDownload(string url,string path) { PackageDownloadWithProgress(url,path,null,CancellationToken.None); }
    /// <summary>
    /// The URL is validated and moved onto the download host. Cancelling the token aborts the
    /// request. Progress is reported at the start, at most every 100 ms while reading, and at the
    /// end; total is -1 when the server sends no Content-Length.
    /// </summary>
    static void PackageDownloadWithProgress(string url, string path, Action<long,long> report, CancellationToken token) {
        ValidateUrl(url); url=PackageUrl(url); HttpWebRequest req=(HttpWebRequest)WebRequest.Create(url); req.Timeout=30000; req.ReadWriteTimeout=60000; req.AllowAutoRedirect=false;
        try {
        using (token.Register(req.Abort)) using (WebResponse resp=req.GetResponse()) using (Stream s=resp.GetResponseStream()) using (FileStream f=File.Create(path)) {
            long total=resp.ContentLength,copied=0; if (total>1000000000L) throw new Exception("安装包过大。"); if(report!=null)report(0,total);
            Stopwatch watch=Stopwatch.StartNew();long last=0;byte[] buffer=new byte[65536];int read;
            // copied is capped at 1,000,000,000 bytes even when the length header is missing or
            // wrong.
            while((read=s.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();copied+=read;if(copied>1000000000L)throw new Exception("安装包过大。");f.Write(buffer,0,read);if(report!=null&&watch.ElapsedMilliseconds-last>=100){report(copied,total);last=watch.ElapsedMilliseconds;}}
            // A download is complete when it is non-empty and, if the length is known, equal to
            // it. Example: total -1 with copied 5 is accepted.
            token.ThrowIfCancellationRequested();if(copied==0||(total>=0&&copied!= total))throw new Exception("下载不完整，请重试。");if(report!=null)report(copied,total);
        }}catch(Exception) {token.ThrowIfCancellationRequested();throw;}
    }
    static void Extract(string zip, string stage) { ExtractFiles(zip, stage); ValidateInstalled(stage); }
    /// <summary>
    /// Directory entries ending in "/" are skipped and folders are created from file paths.
    /// Declared uncompressed sizes are summed up to 2,000,000,000 bytes. CreateNew refuses to
    /// overwrite a file that already exists.
    /// </summary>
    static void ExtractFiles(string zip, string stage) {
        Directory.CreateDirectory(stage); string root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar; long total = 0;
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (FileStream file=File.OpenRead(zip)) using (ZipArchive z=new ZipArchive(file,ZipArchiveMode.Read,false)) foreach (ZipArchiveEntry e in z.Entries) { string n = e.FullName; if (n.EndsWith("/")) continue;
            SafeName(n);
            if (!seen.Add(n)) throw new Exception("更新包包含重复文件。");
            total += e.Length; if (total > 2000000000L) throw new Exception("更新包过大。");
            string target = Path.GetFullPath(Path.Combine(stage, n.Replace('/', Path.DirectorySeparatorChar)));
            // root ends with a separator, so a sibling path such as stage-x2 cannot pass the
            // prefix test for stage-x.
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new Exception("更新包路径无效。");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (Stream input=e.Open()) using (FileStream output=new FileStream(target,FileMode.CreateNew,FileAccess.Write)) input.CopyTo(output);
        }
    }
    /// <summary>
    /// Six relative paths must exist; forward slashes in Path.Combine resolve correctly on Windows.
    /// </summary>
    static void ValidateInstalled(string stage) {
        string[] required = {"RenleliaBrowser.exe","Application/desktxp.exe","Application/145.1.2.3/resources.pak","backend-origin.txt","version.txt","Update.exe"};
        foreach (string rel in required) if (!File.Exists(Path.Combine(stage,rel))) throw new Exception("安装包缺少必需文件。");
        if (File.ReadAllText(Path.Combine(stage,"backend-origin.txt")).Trim()!=Origin) throw new Exception("服务地址不匹配。");
    }
    /// <summary>
    /// Rejects empty names, backslashes, colons and names outside Allowed. Every segment must be
    /// non-empty, not "." or "..", and must not end in a dot or space, which Windows trims and so
    /// could merge two names. Example: "Application//x" has an empty segment and is rejected.
    /// </summary>
    static void SafeName(string n) { if (string.IsNullOrEmpty(n) || n.Contains("\\") || n.Contains(":") || !Allowed(n)) throw new Exception("更新包包含不允许的文件。"); foreach (string part in n.Split('/')) if (part=="" || part=="." || part==".." || part.EndsWith(".") || part.EndsWith(" ")) throw new Exception("更新包路径无效。"); }
    /// <summary>
    /// The Application/ prefix is checked case-sensitively; otherwise the name must be one of six
    /// exact top-level files.
    /// </summary>
    static bool Allowed(string n) { return n.StartsWith("Application/", StringComparison.Ordinal) || n=="RenleliaBrowser.exe" || n=="BrandWindows.exe" || n=="renlelia.ico" || n=="backend-origin.txt" || n=="version.txt" || n=="Update.exe"; }
    /// <summary>
    /// Unlike Verify, this does not check that the version round-trips; any text that parses as a
    /// version is returned.
    /// </summary>
    static string InstalledVersion(string root) { string path=Path.Combine(root,"current.txt"); if (File.Exists(path)) { string c=File.ReadAllText(path).Trim(); Version ignored; if (Version.TryParse(c, out ignored)) return c; } return VersionText; }
    /// <summary>
    /// --quiet only suppresses the error box; the TLS 1.2 setting is process-wide and applies to
    /// every later HttpWebRequest.
    /// </summary>
    [STAThread] static void Main(string[] args) {
        bool quiet = Array.IndexOf(args, "--quiet") >= 0;
        try {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.Run(new SetupWindow());
        } catch (Exception ex) {
            if (!quiet) MessageBox.Show("操作未完成：" + ex.Message, "淘小丫");
        }
    }
}
