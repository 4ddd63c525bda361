/*
 * Launches the browser build whose version is recorded in current.txt, starting
 * releases/<version>/RenleliaBrowser.exe. With the single argument --rollback, it first checks the
 * version in previous.txt, asks for confirmation and rewrites current.txt to that version. Any
 * failure is shown in a message box.
 */
using System; using System.IO; using System.Diagnostics; using System.Windows.Forms; using System.Runtime.InteropServices;
class Bootstrap {
 [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool MoveFileEx(string source, string target, int flags);
 [STAThread] static void Main(string[] args) {
  string root=AppDomain.CurrentDomain.BaseDirectory;
  try {
   string current=Path.Combine(root,"current.txt");
   if(args.Length==1&&args[0]=="--rollback"){
    string target=File.ReadAllText(Path.Combine(root,"previous.txt")).Trim(); Version v;
    // Requiring the parsed version to print back identically rejects non-canonical text, so "1.02"
    // (read as 1.2) is refused rather than naming a folder that differs from it.
    if(!Version.TryParse(target,out v)||v.ToString()!=target||!File.Exists(Path.Combine(root,"releases",target,"RenleliaBrowser.exe"))) throw new Exception("没有可回退的版本。");
    if(MessageBox.Show("回退至 "+target+"？请先关闭浏览器。用户数据将保留。","淘小丫",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
    // The temporary file sits in the same root as current.txt, so the move that follows replaces
    // the record in one step.
    string tmp=Path.Combine(root,"rollback-"+Guid.NewGuid().ToString("N")+".tmp"); File.WriteAllText(tmp,target);
    // MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH keeps current.txt valid even if interrupted.
    if(!MoveFileEx(tmp,current,0x9)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
   }
   string ver=File.ReadAllText(current).Trim(); Version cv;
   if(!Version.TryParse(ver,out cv)||cv.ToString()!=ver) throw new Exception("安装版本记录无效。");
   string exe=Path.Combine(root,"releases",ver,"RenleliaBrowser.exe");
   // The launcher does not wait for the browser process.
   var psi=new ProcessStartInfo(exe){WorkingDirectory=Path.GetDirectoryName(exe),UseShellExecute=true}; Process.Start(psi);
  } catch(Exception ex){ MessageBox.Show("启动失败："+ex.Message,"淘小丫"); }
 }
}
