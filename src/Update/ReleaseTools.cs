/*
 * Checks for, downloads and installs signed releases of a desktop application into side-by-side
 * version folders under one install root. Main downloads a signed manifest, checks its RSA
 * signature, compares its version with the one recorded in current.txt, and after confirmation
 * opens UpdateWindow. UpdateWindow tries a patch when one matches the installed version and falls
 * back to the full package if the patch fails. Both paths extract into a random stage folder under
 * releases, check its contents, then PublishStage renames it to releases/<version>, records
 * previous.txt and swaps current.txt. Named mutexes allow one update window and one install at a
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

class ReleaseTools {
 /// <summary>
 /// Used by Pointer; flags 1|8 are the Win32 MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH
 /// options.
 /// </summary>
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
 static extern bool MoveFileEx(string source,string target,int flags);
 /// <summary>
 /// Every staged release and every release considered for pruning must carry this exact text, after
 /// trimming, in backend-origin.txt.
 /// </summary>
 const string Origin="https://api.renlelia.example";
 /// <summary>
 /// Public key only, used by Verify to check the manifest signature.
 /// </summary>
 const string PublicKey="<RSAKeyValue><Modulus>vojrNNM+5tdRrmndhvzzx5hZPgySnXBryLWfO2MPvxq1LsQKa6Qdoi8sjOFXP5vgOTv55ieVxAYN9rMuGK/OwugXzvrQgxvy+xkIJT0M9WoeI7li+vhq65KxXGSyNwsoZGwmQhZuTx2HsD+e85/p4k3NAr6nb03xGVOTFLdnFmehHaM1btt6OmzpUGrqmYO1iEPRpXyv7qnYkjaiN6wwkb0i1sfIVHLtX4NG7p2kaYin9y3cFQNCbAafG7FNFGyHzr8WFSuBcf70EVCemMZDHVug4lPff8CrLAW9Ixa0R0mohykkuDChJrvHnXDEIYl1H6bUH9QB060AfRBU+JSUPQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 /// <summary>
 /// Reported as the installed version when current.txt is missing or does not parse as a Version.
 /// </summary>
 const string VersionText="1.0.33";
 static JavaScriptSerializer Json=new JavaScriptSerializer();
 /// <summary>
 /// Throws KeyNotFoundException when the key is absent; a JSON null becomes an empty string.
 /// </summary>
 static string Get(Dictionary<string,object>d,string key){return Convert.ToString(d[key]);}
 /// <summary>
 /// Produces 64 lowercase hex characters. Callers compare this with manifest strings ordinally, so
 /// manifest hashes must also be lowercase.
 /// </summary>
 static string Hash(string p){using(SHA256 h=SHA256.Create())using(FileStream f=File.OpenRead(p))return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}

 /// <summary>
 /// The envelope holds base64 payload and signature fields. The signature is checked over the raw
 /// payload bytes before the payload is parsed, so no unsigned field is ever read.
 /// </summary>
 static Dictionary<string,object>Verify(string text){
  var env=Json.Deserialize<Dictionary<string,object>>(text);var payload=Convert.FromBase64String(Get(env,"payload"));
  using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.FromXmlString(PublicKey);
   if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),Convert.FromBase64String(Get(env,"signature"))))throw new Exception("更新签名无效，已停止。");}
  var m=Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(payload));
  // The version must round-trip exactly: "1.02" parses as 1.2, whose ToString is "1.2", so it is
  // rejected.
  Version v;if(!Version.TryParse(Get(m,"version"),out v)||v.ToString()!=Get(m,"version"))throw new Exception("版本格式不正确。");
  ValidateUrl(Get(m,"url"));return m;
 }
 /// <summary>
 /// Accepts only https on the expected host with the default port, no user info, and a path under
 /// /releases/. A relative or malformed string makes the Uri constructor throw.
 /// </summary>
 static void ValidateUrl(string text){
  Uri u=new Uri(text);
  if(u.Scheme!="https"||u.Host!="api.renlelia.example"||!u.IsDefaultPort||u.UserInfo!=""||!u.AbsolutePath.StartsWith("/releases/"))throw new Exception("更新地址无效。");
 }
 /// <summary>
 /// Allows only two file-name shapes: a full package with one three-part version, or a patch naming
 /// a from-version and a to-version. The file name is kept and moved onto the separate download
 /// host.
 /// </summary>
 static string PackageUrl(string url){
  ValidateUrl(url);Uri u=new Uri(url);
  if(Regex.IsMatch(u.AbsolutePath,@"^/releases/Renlelia-(?:[0-9]+\.[0-9]+\.[0-9]+\.zip|Patch-[0-9]+\.[0-9]+\.[0-9]+-to-[0-9]+\.[0-9]+\.[0-9]+\.zip)$"))
    return "https://downloads.renlelia.example/"+u.AbsolutePath.Substring("/releases/".Length);
  throw new Exception("更新包地址无效。");
 }

 /// <summary>
 /// Everything under Application/ is allowed, plus a fixed set of top-level files. Comparisons are
 /// ordinal and case-sensitive.
 /// </summary>
 static bool Allowed(string n){return n.StartsWith("Application/",StringComparison.Ordinal)||n=="RenleliaBrowser.exe"||
  n=="BrandWindows.exe"||n=="renlelia.ico"||n=="backend-origin.txt"||n=="version.txt"||n=="Update.exe";}
 /// <summary>
 /// Rejects backslashes, drive colons, empty segments (leading or doubled slashes), dot segments,
 /// and segments ending in a dot or space. Windows trims such trailing characters, so they could
 /// alias another name.
 /// </summary>
 static void SafeName(string n){
  if(String.IsNullOrEmpty(n)||n.Contains("\\")||n.Contains(":")||!Allowed(n))throw new Exception("更新包包含不允许的文件。");
  foreach(var s in n.Split('/'))if(s==""||s=="."||s==".."||s.EndsWith(".")||s.EndsWith(" "))throw new Exception("更新包路径无效。");
 }
 static void Extract(string zip,string stage){
  ExtractFiles(zip,stage);ValidateInstalled(stage);
 }
 /// <summary>
 /// Directory entries are skipped. Duplicates are compared case-insensitively because file names on
 /// the target file system are. The size cap adds up the entries' declared uncompressed lengths,
 /// 2,000,000,000 bytes in total.
 /// </summary>
 static void ExtractFiles(string zip,string stage){
  // root ends in a separator, so a sibling folder whose name merely begins with the stage name
  // fails the prefix test below.
  Directory.CreateDirectory(stage);string root=Path.GetFullPath(stage)+Path.DirectorySeparatorChar;long total=0;
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  using(var file=File.OpenRead(zip))using(var z=new ZipArchive(file,ZipArchiveMode.Read,false))
   foreach(var e in z.Entries){
    string n=e.FullName;if(n.EndsWith("/"))continue;SafeName(n);if(!seen.Add(n))throw new Exception("更新包包含重复文件。");total+=e.Length;if(total>2000000000L)throw new Exception("更新包过大。");
    string target=Path.GetFullPath(Path.Combine(stage,n.Replace('/',Path.DirectorySeparatorChar)));if(!target.StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new Exception("更新包路径无效。");
    // CreateNew fails if the file already exists, so one entry can never overwrite another.
    Directory.CreateDirectory(Path.GetDirectoryName(target));using(var input=e.Open())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write))input.CopyTo(output);
   }
 }
 /// <summary>
 /// The stage must hold the launcher, the application executable, one fixed resources file, the
 /// version and origin files, and the updater itself.
 /// </summary>
 static void ValidateInstalled(string stage){
  string[] req={"RenleliaBrowser.exe","Application/desktxp.exe","Application/145.1.2.3/resources.pak","backend-origin.txt","version.txt","Update.exe"};
  foreach(var r in req)if(!File.Exists(Path.Combine(stage,r)))throw new Exception("安装包缺少必需文件。");
  if(File.ReadAllText(Path.Combine(stage,"backend-origin.txt")).Trim()!=Origin)throw new Exception("服务地址不匹配。");
 }
 /// <summary>
 /// Returns the first patch whose from-version equals the installed version and whose base release
 /// folder still has version.txt, or null when none matches or "patches" is absent. Each entry
 /// checked before the match must be well formed, otherwise this throws instead of skipping it.
 /// </summary>
 static Dictionary<string,object>SelectPatch(Dictionary<string,object>manifest,string root){
  object raw;if(!manifest.TryGetValue("patches",out raw))return null;
  // A "patches" value that is not a list throws InvalidCastException.
  foreach(var item in (IEnumerable)raw){
   var p=item as Dictionary<string,object>;if(p==null)throw new Exception("补丁信息无效。");
   string from=Get(p,"from");Version fv;if(!Version.TryParse(from,out fv)||fv.ToString()!=from)throw new Exception("补丁版本无效。");ValidateUrl(Get(p,"url"));
   if(from==InstalledVersion(root)&&File.Exists(Path.Combine(root,"releases",from,"version.txt")))return p;
  }
  return null;
 }
 /// <summary>
 /// The patch zip carries only changed files. Its "files" map lists every file of the new version
 /// with its hash, and any listed file missing from the zip is copied from the base release folder.
 /// </summary>
 static void InstallPatch(string zip,Dictionary<string,object>manifest,Dictionary<string,object>patch,string root,Action<string>report){
  // WaitOne(0) does not wait, so a second concurrent install fails at once instead of queueing.
  using(var gate=new Mutex(false,@"Local\RenleliaInstall")){if(!gate.WaitOne(0))throw new Exception("另一个安装或更新正在进行。");string stage=null;
   try{
    if(report!=null)report("正在校验补丁…");if(Hash(zip)!=Get(patch,"sha256"))throw new Exception("补丁校验失败。");
   // The installed version is checked again because current.txt may have changed since SelectPatch
   // ran.
   string baseVersion=Get(patch,"from");if(InstalledVersion(root)!=baseVersion)throw new Exception("本机版本已改变。");
   string baseDir=Path.Combine(root,"releases",baseVersion);
   // Requires between 1 and 10,000 entries; a "files" value that is not an object throws
   // InvalidCastException.
   var files=(Dictionary<string,object>)patch["files"];if(files.Count==0||files.Count>10000)throw new Exception("补丁文件清单无效。");
   var manifestNames=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
   foreach(var f in files){SafeName(f.Key);if(!manifestNames.Add(f.Key)||Get(files,f.Key).Length!=64)throw new Exception("补丁文件清单无效。");}
   stage=Path.Combine(root,"releases","stage-"+Guid.NewGuid().ToString("N"));
   if(report!=null)report("正在解压补丁…");
   // Every extracted file must appear in the list. Listed files absent from the zip are filled in
   // by the copy loop below.
   ExtractFiles(zip,stage);foreach(var file in Directory.GetFiles(stage,"*",SearchOption.AllDirectories)){
    // Strips the stage prefix and separator, then uses forward slashes to match the manifest keys.
    string n=file.Substring(stage.Length+1).Replace('\\','/');if(!manifestNames.Contains(n))throw new Exception("补丁包含清单外文件。");
   }
   if(report!=null)report("正在复用本机文件并校验新版本…");
   long total=0;
   foreach(var f in files){
    string relative=f.Key.Replace('/',Path.DirectorySeparatorChar);string target=Path.Combine(stage,relative);
    if(!File.Exists(target)){
     string source=Path.Combine(baseDir,relative);
     // Walks from the source file up to baseDir and refuses to copy if any component is a reparse
     // point. File.GetAttributes throws when the source is missing, which aborts the patch.
     for(string p=source;p.Length>=baseDir.Length;p=Path.GetDirectoryName(p)){
      if((File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new Exception("本机文件路径无效。");
      if(p==baseDir)break;
     }
     Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(source,target,false);
    }
    // Every file, patched or reused, is hashed against the manifest, and the running size total is
    // capped like extraction.
    total+=new FileInfo(target).Length;if(total>2000000000L||Hash(target)!=Convert.ToString(f.Value))throw new Exception("本机文件或补丁内容不匹配。");
   }
   // Setting stage to null hands the moved folder over to the new release, so the finally block
   // does not delete it.
   ValidateInstalled(stage);PublishStage(stage,manifest,root,true,report);stage=null;
  }finally{if(stage!=null&&Directory.Exists(stage)){try{Directory.Delete(stage,true);}catch{}}gate.ReleaseMutex();}}
 }
 /// <summary>
 /// When running from root\releases\&lt;version&gt;\, the root is the parent of releases. For
 /// example, C:\X\releases\1.0.33\ gives C:\X. Otherwise the root is a folder under
 /// LocalApplicationData.
 /// </summary>
 static string Root(){
  string cur=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);DirectoryInfo parent=Directory.GetParent(cur);
  return parent!=null&&parent.Name=="releases"?parent.Parent.FullName:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Renlelia");
 }
 /// <summary>
 /// Writes a temp file and moves it over current.txt in one replace, so readers see the old or the
 /// new version text, never a partial write.
 /// </summary>
 static void Pointer(string root,string version){
  string current=Path.Combine(root,"current.txt");string temp=Path.Combine(root,"current-"+Guid.NewGuid().ToString("N")+".tmp");File.WriteAllText(temp,version);
  if(!MoveFileEx(temp,current,1|8))throw new Win32Exception(Marshal.GetLastWin32Error());
 }
 static void Shortcut(string root){ShortcutIn(root,Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));}
 /// <summary>
 /// Uses the WScript.Shell COM object through dynamic. It creates a desktop shortcut to the
 /// launcher in root, and a rollback shortcut in root that passes --rollback. The other named
 /// desktop shortcut is deleted only when it points at that same launcher.
 /// </summary>
 static void ShortcutIn(string root,string desktop){
  Type t=Type.GetTypeFromProgID("WScript.Shell");dynamic shell=Activator.CreateInstance(t);
  dynamic l=shell.CreateShortcut(Path.Combine(desktop,"淘小丫浏览器.lnk"));l.TargetPath=Path.Combine(root,"Renlelia.exe");l.WorkingDirectory=root;l.Save();
  string direct=Path.Combine(desktop,"淘小丫浏览器（服务器版）.lnk");
  if(File.Exists(direct)){
   dynamic old=shell.CreateShortcut(direct);
   if(String.Equals(Path.GetFullPath((string)old.TargetPath),Path.GetFullPath(Path.Combine(root,"Renlelia.exe")),StringComparison.OrdinalIgnoreCase))File.Delete(direct);
  }
  dynamic rb=shell.CreateShortcut(Path.Combine(root,"回退上一版本.lnk"));rb.TargetPath=Path.Combine(root,"Renlelia.exe");rb.Arguments="--rollback";rb.Save();
 }
 /// <summary>
 /// Deletes release folders other than current and previous. A folder is removed only if it looks
 /// like a complete release, no running desktxp process is inside it, it has no profile data, and
 /// it contains no reparse points. Throws when current.txt is missing; PublishStage swallows that.
 /// </summary>
 static void PruneInstalled(string root){
  string releases=Path.GetFullPath(Path.Combine(root,"releases"));if(!Directory.Exists(releases))return;
  string current=File.ReadAllText(Path.Combine(root,"current.txt")).Trim();string previous=File.Exists(Path.Combine(root,"previous.txt"))?File.ReadAllText(Path.Combine(root,"previous.txt")).Trim():"";
  var running=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var process in Process.GetProcessesByName("desktxp")){
   // If any process path cannot be read, in-use folders cannot be told apart, so nothing is
   // pruned.
   try{running.Add(Path.GetFullPath(process.MainModule.FileName));}catch{return;}
  }
  foreach(var dir in Directory.GetDirectories(releases)){
   string name=Path.GetFileName(dir);Version ignored;
   // Only direct children whose names parse as a Version are candidates.
   if(!Version.TryParse(name,out ignored)||name==current||name==previous||Directory.GetParent(Path.GetFullPath(dir)).FullName!=releases)continue;
   if(!File.Exists(Path.Combine(dir,"version.txt"))||File.ReadAllText(Path.Combine(dir,"version.txt")).Trim()!=name||
    !File.Exists(Path.Combine(dir,"backend-origin.txt"))||File.ReadAllText(Path.Combine(dir,"backend-origin.txt")).Trim()!=Origin||
    !File.Exists(Path.Combine(dir,"Application","desktxp.exe")))continue;
   bool inUse=false;foreach(var path in running)if(path.StartsWith(Path.GetFullPath(dir)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)){inUse=true;break;}
   if(inUse)continue;
   // Folders holding Data or User Data are kept, so profile data stored inside a release is not
   // removed.
   if((File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0||Directory.Exists(Path.Combine(dir,"Data"))||Directory.Exists(Path.Combine(dir,"User Data")))continue;
   bool hasReparsePoint=false;foreach(var child in Directory.GetDirectories(dir,"*",SearchOption.AllDirectories))if((File.GetAttributes(child)&FileAttributes.ReparsePoint)!=0){hasReparsePoint=true;break;}
   if(hasReparsePoint)continue;
   // Delete errors are ignored; the folder may remain partly deleted.
   try{Directory.Delete(dir,true);}catch(IOException){}catch(UnauthorizedAccessException){}
  }
 }
 static void Install(string zip,Dictionary<string,object>m,string root,bool shortcuts){InstallWithProgress(zip,m,root,shortcuts,null);}
 /// <summary>
 /// Verifies the zip hash before extracting anything. The stage is deleted in finally; after a
 /// successful publish it has already been renamed away, so Exists is false.
 /// </summary>
 static void InstallWithProgress(string zip,Dictionary<string,object>m,string root,bool shortcuts,Action<string>report){
  using(var gate=new Mutex(false,@"Local\RenleliaInstall")){
   if(!gate.WaitOne(0))throw new Exception("另一个安装或更新正在进行。");
   try{
    if(report!=null)report("正在校验更新包…");
    if(Hash(zip)!=Get(m,"sha256"))throw new Exception("更新包校验失败，已停止。");
    // The stage sits under releases on the same volume as the target, which Directory.Move needs
    // for its rename.
    Directory.CreateDirectory(root);string stage=Path.Combine(root,"releases","stage-"+Guid.NewGuid().ToString("N"));
    try{
     if(report!=null)report("正在解压更新文件…");
     Extract(zip,stage);PublishStage(stage,m,root,shortcuts,report);
    }finally{if(Directory.Exists(stage)){try{Directory.Delete(stage,true);}catch{}}}
   }finally{gate.ReleaseMutex();}
  }
 }
 /// <summary>
 /// Requires the staged version.txt to match the manifest and refuses to replace an installed
 /// version. The old current value goes into previous.txt before the pointer switches. If the
 /// switch fails, the new folder is removed and the error rethrown; pruning and shortcut failures
 /// are ignored.
 /// </summary>
 static void PublishStage(string stage,Dictionary<string,object>m,string root,bool shortcuts,Action<string>report){
  string version=Get(m,"version");string target=Path.Combine(root,"releases",version);
  if(File.ReadAllText(Path.Combine(stage,"version.txt")).Trim()!=version)throw new Exception("版本不匹配。");
  if(Directory.Exists(target))throw new Exception("该版本已安装；请从桌面快捷方式打开，或回退上一版本。");
  bool hadCurrent=File.Exists(Path.Combine(root,"current.txt"));string previous=hadCurrent?File.ReadAllText(Path.Combine(root,"current.txt")).Trim():null;
  if(report!=null)report("正在安装新版本…");
  Directory.Move(stage,target);if(hadCurrent)File.WriteAllText(Path.Combine(root,"previous.txt"),previous);
  if(report!=null)report("正在启用新版本…");
  try{Pointer(root,version);}catch{try{Directory.Delete(target,true);}catch{}throw;}
  try{PruneInstalled(root);}catch{}
  if(shortcuts){try{Shortcut(root);}catch{}}
 }

 /// <summary>
 /// Redirects are off, so the body must come from the requested address itself. Reading stops with
 /// an error once more than limit bytes arrive.
 /// </summary>
 static byte[] Download(string url,int limit){
  var request=(HttpWebRequest)WebRequest.Create(url);request.Timeout=30000;request.ReadWriteTimeout=30000;request.AllowAutoRedirect=false;
  using(var response=request.GetResponse())using(var input=response.GetResponseStream())using(var output=new MemoryStream()){
   var buffer=new byte[64*1024];int n;while((n=input.Read(buffer,0,buffer.Length))>0){if(output.Length+n>limit)throw new Exception("下载内容过大。");output.Write(buffer,0,n);}return output.ToArray();
  }
 }
 static void PackageDownload(string url,string path){PackageDownloadWithProgress(url,path,null,CancellationToken.None);}
 /// <summary>
 /// Cancelling the token aborts the request. ContentLength is -1 when the server sends no length,
 /// and progress calls then carry -1 as the total.
 /// </summary>
 static void PackageDownloadWithProgress(string url,string path,Action<long,long>report,CancellationToken token){
  ValidateUrl(url);url=PackageUrl(url);var request=(HttpWebRequest)WebRequest.Create(url);request.Timeout=30000;request.ReadWriteTimeout=60000;request.AllowAutoRedirect=false;
  try{using(token.Register(request.Abort))using(var response=request.GetResponse())using(var input=response.GetResponseStream())using(var output=File.Create(path)){
    long total=response.ContentLength;long received=0;
    if(total>1000000000L)throw new Exception("安装包过大。");
    if(report!=null)report(0,total);
    var stopwatch=Stopwatch.StartNew();long lastReport=0;
    var buffer=new byte[64*1024];int n;
    while((n=input.Read(buffer,0,buffer.Length))>0){
     token.ThrowIfCancellationRequested();
     received+=n;if(received>1000000000L)throw new Exception("安装包过大。");output.Write(buffer,0,n);
     // Progress is reported at most once per 100 ms of stopwatch time.
     if(report!=null&&stopwatch.ElapsedMilliseconds-lastReport>=100){report(received,total);lastReport=stopwatch.ElapsedMilliseconds;}
    }
    token.ThrowIfCancellationRequested();
    // With total 5,000,000 and 4,999,000 received the download is rejected. With an unknown total
    // (-1), only a non-empty body is required.
    if(received==0||(total>=0&&received!=total))throw new Exception("下载不完整，请重试。");
    if(report!=null)report(received,total);
  }}catch(Exception){token.ThrowIfCancellationRequested();throw;}
 }
 /// <summary>
 /// Runs the download and install on a worker task and sends control updates to the UI thread
 /// through OnUi. working stays true until the task ends, which blocks closing. installing marks
 /// the phase that cancel can no longer interrupt.
 /// </summary>
 sealed class UpdateWindow:Form{
  readonly string installRoot;readonly Dictionary<string,object>manifest;bool patchDownload;
  readonly Stopwatch elapsed=new Stopwatch();
  readonly Label step=new Label(),details=new Label();readonly ProgressBar progress=new ProgressBar();readonly Button close=new Button();
  readonly CancellationTokenSource cancellation=new CancellationTokenSource();
  /// <summary>
  /// installing is volatile because the worker sets it and FormClosing reads it on the UI thread.
  /// </summary>
  volatile bool installing;bool working=true;
  public UpdateWindow(string root,Dictionary<string,object>release){installRoot=root;manifest=release;Text="淘小丫更新 · "+Get(release,"version");ClientSize=new Size(580,260);StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;Font=new Font("Microsoft YaHei",10);Controls.Add(new Label{Text="正在更新到 "+Get(release,"version"),Font=new Font("Microsoft YaHei",16,FontStyle.Bold),Location=new Point(26,24),AutoSize=true});
   step.SetBounds(28,75,525,30);step.Text="正在连接下载服务器…";Controls.Add(step);progress.SetBounds(28,115,524,22);progress.Style=ProgressBarStyle.Marquee;Controls.Add(progress);
   // While working, closing is refused, and cancellation is requested only before installing
   // starts.
   details.SetBounds(28,150,524,55);details.Text="下载完成后会校验并安装，请保留此窗口。";Controls.Add(details);close.SetBounds(440,210,112,34);close.Text="取消下载";close.Click+=delegate{if(!working)Close();else RequestCancel();};Controls.Add(close);FormClosing+=delegate(object s,FormClosingEventArgs e){if(working){e.Cancel=true;if(!installing)RequestCancel();}};Shown+=async delegate{
    string tempFile=null;
    try{
     Directory.CreateDirectory(installRoot);tempFile=Path.Combine(installRoot,"download-"+Guid.NewGuid().ToString("N")+".zip");
     elapsed.Start();
     // The code after this await resumes on the UI thread, so it sets controls directly.
     await Task.Run(delegate{
      var selectedPatch=SelectPatch(manifest,installRoot);
      if(selectedPatch!=null){
       try{
        patchDownload=true;
        PackageDownloadWithProgress(Get(selectedPatch,"url"),tempFile,DownloadProgress,cancellation.Token);
        cancellation.Token.ThrowIfCancellationRequested();
        installing=true;
        InstallPatch(tempFile,manifest,selectedPatch,installRoot,Stage);
        return;
       }catch(OperationCanceledException){throw;}catch{
        cancellation.Token.ThrowIfCancellationRequested();
        installing=false;OnUi(delegate{step.Text="补丁未能应用，改用完整包";details.Text="当前版本和浏览资料保留；正在重新下载。";close.Text="取消下载";close.Enabled=true;});
        // Restarting the stopwatch makes the speed and remaining-time figures cover the full
        // download only.
        elapsed.Restart();
       }
      }
      patchDownload=false;
      PackageDownloadWithProgress(Get(manifest,"url"),tempFile,DownloadProgress,cancellation.Token);
      cancellation.Token.ThrowIfCancellationRequested();
      installing=true;
      InstallWithProgress(tempFile,manifest,installRoot,true,Stage);
     });
     step.Text="更新已安装 · "+Get(manifest,"version");progress.Style=ProgressBarStyle.Blocks;progress.Value=100;details.Text="请关闭旧浏览器窗口，再从桌面快捷方式打开新版本。\n账户和浏览资料已保留。";
    }catch(OperationCanceledException){
     step.Text="下载已取消";details.Text="当前版本可继续使用，稍后可重新检查更新。";progress.Style=ProgressBarStyle.Blocks;progress.Value=0;
    }catch(Exception ex){
     step.Text="更新未完成";details.Text=ex.Message+"\n请重新检查更新，或使用完整安装包。";progress.Style=ProgressBarStyle.Blocks;progress.Value=0;
    }finally{
     // Always removes the temp zip, whatever the outcome.
     working=false;installing=false;close.Enabled=true;close.Text="完成";if(tempFile!=null){try{if(File.Exists(tempFile))File.Delete(tempFile);}catch(IOException){}catch(UnauthorizedAccessException){}}
    }
   };
  }
  void RequestCancel(){cancellation.Cancel();close.Enabled=false;step.Text="正在取消下载…";}
  /// <summary>
  /// BeginInvoke does not block the worker; updates are dropped once the form is disposed or before
  /// its handle exists.
  /// </summary>
  void OnUi(Action action){if(!IsDisposed&&IsHandleCreated)BeginInvoke(action);}
  void Stage(string text){OnUi(delegate{step.Text=text;progress.Style=ProgressBarStyle.Marquee;details.Text="请稍候；账户和浏览资料会保留。";close.Text="正在安装";close.Enabled=false;});}
  /// <summary>
  /// Runs on the worker thread. For example, 30 MB of 120 MB after 10 s shows 25%, 3.00 MB/s, and
  /// 90 MB left at that speed gives 30 s remaining, shown in seconds. The rate appears after 1 s
  /// and the estimate after 2 s.
  /// </summary>
  void DownloadProgress(long received,long total){
   double seconds=elapsed.Elapsed.TotalSeconds;var speed=seconds>0?received/seconds:0;
   OnUi(delegate{
    // Skipped after cancellation so the cancelling message is not overwritten.
    if(cancellation.IsCancellationRequested)return;
    if(total>0){int percent=(int)Math.Min(100,received*100/total);progress.Style=ProgressBarStyle.Blocks;progress.Value=percent;step.Text=(patchDownload?"正在下载补丁 · ":"正在下载完整包 · ")+percent+"%";}
    else{progress.Style=ProgressBarStyle.Marquee;step.Text=patchDownload?"正在下载补丁…":"正在下载完整包…";}
    string amount=(received/1048576.0).ToString("0.0")+" MB"+(total>0?" / "+(total/1048576.0).ToString("0.0")+" MB":"");
    string rate=seconds>=1 && speed>0 ? " · "+(speed/1048576.0).ToString("0.00")+" MB/s":"";
    string eta="";if(total>received && seconds>=2 && speed>0){var left=TimeSpan.FromSeconds(Math.Min(86400,(total-received)/speed));eta=" · 预计剩余 "+(left.TotalMinutes>=1?Math.Ceiling(left.TotalMinutes)+" 分钟":Math.Ceiling(left.TotalSeconds)+" 秒");}
    details.Text=amount+rate+eta;
   });
  }
 }

 static string InstalledVersion(string root){
  string current=Path.Combine(root,"current.txt");
  if(File.Exists(current)){
   Version ignored;string version=File.ReadAllText(current).Trim();if(Version.TryParse(version,out ignored))return version;
  }
  return VersionText;
 }
 [STAThread]
 static void Main(string[] args){
  // --quiet suppresses every message box, including errors.
  bool quiet=Array.IndexOf(args,"--quiet")>=0;
  try{
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;Application.EnableVisualStyles();
   // --root overrides the detected root; a missing value after it throws.
   string root=Root();int ri=Array.IndexOf(args,"--root");if(ri>=0){if(ri+1>=args.Length)throw new Exception("缺少安装目录。");root=Path.GetFullPath(args[ri+1]);}
   // Uses a separate mutex from installs, so only one update window runs at a time.
   using(var gate=new Mutex(false,@"Local\RenleliaUpdate")){if(!gate.WaitOne(0)){if(!quiet)MessageBox.Show("另一个更新窗口正在运行。","淘小丫更新");return;}
    try{
     // The signed manifest is capped at 2,000,000 bytes.
     var release=Verify(Encoding.UTF8.GetString(Download("https://api.renlelia.example/releases/latest.json",2000000)));
     // Version compares numerically, so 1.0.33 is newer than 1.0.4; an equal or older release
     // means no update.
     if(new Version(Get(release,"version"))<=new Version(InstalledVersion(root))){if(!quiet)MessageBox.Show("当前已是最新版本 "+InstalledVersion(root),"lorrolor");return;}
     if(MessageBox.Show("发现新版本 "+Get(release,"version")+"\n"+Get(release,"notes")+"\n下载并安装？请先保存网页，更新后关闭旧窗口再重新打开。","淘小丫更新",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
     Application.Run(new UpdateWindow(root,release));
    }finally{gate.ReleaseMutex();}
   }
  }catch(Exception ex){if(!quiet)MessageBox.Show("操作未完成："+ex.Message,"lorrolor");}
 }
}
