// Stand-in for the browser, Application/desktxp.exe: it opens nothing and only records how it was
// started, into launch.txt beside itself: the working folder on the first line, then each argument.
using System;
using System.IO;
class Desktxp {
    static void Main(string[] args) {
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launch.txt"), Environment.CurrentDirectory + "\n" + string.Join("\n", args) + "\n");
    }
}
