/*
 * Runs Renlelia.exe from a temporary install root whose releases/<version> folders each hold
 * desktxp.exe under the name RenleliaBrowser.exe. Because that program writes launch.txt into its
 * own folder, each test reads which release was started and with what working folder. The tests
 * then check current.txt and, for rollback or refusal, click the message box button through
 * Programs.Answer.
 */
using System.IO;
using System.Threading;
using Xunit;

// Renlelia.exe run as its users run it, from the root of an install.
public class BootstrapTests {
    readonly string root = Programs.TempFolder();

    string Release(string version) {
        string folder = Path.Combine(root, "releases", version);
        Directory.CreateDirectory(folder);
        File.Copy(Programs.Build("Application/desktxp.exe"), Path.Combine(folder, "RenleliaBrowser.exe"));
        return folder;
    }
    string Current() { return File.ReadAllText(Path.Combine(root, "current.txt")); }
    System.Diagnostics.Process Start(string args) {
        File.Copy(Programs.Build("Renlelia.exe"), Path.Combine(root, "Renlelia.exe"));
        return Programs.Run(Path.Combine(root, "Renlelia.exe"), args);
    }

    [Fact]
    public void StartsTheCurrentReleaseInItsOwnFolder() {
        string release = Release("1.0.33");
        File.WriteAllText(Path.Combine(root, "current.txt"), "1.0.33\n");
        Programs.Exited(Start(""));
        // Element 0 of the record is the working folder, so this shows the release was started
        // inside its own folder.
        Assert.Equal(release, Programs.Record(release)[0]);
    }

    [Theory]
    [InlineData("Yes", "1.0.32")]
    [InlineData("No", "1.0.33")]
    public void RollbackAsksThenMakesThePreviousReleaseCurrent(string answer, string after) {
        string previous = Release("1.0.32");
        Release("1.0.33");
        File.WriteAllText(Path.Combine(root, "current.txt"), "1.0.33");
        File.WriteAllText(Path.Combine(root, "previous.txt"), "1.0.32");
        var p = Start("--rollback");
        Programs.Answer("淘小丫", answer);
        Programs.Exited(p);
        Assert.Equal(after, Current());
        // Record gives null after about fifteen seconds with no launch.txt, so a "No" answer must
        // leave 1.0.32 unstarted.
        Assert.Equal(answer == "Yes", Programs.Record(previous) != null);
    }

    /// <summary>
    /// Each row breaks one input: a current version of "1.02.3", a previous version holding a
    /// "..\\x" path step, or a previous 1.0.31 with no folder under releases.
    /// </summary>
    [Theory]
    [InlineData("1.02.3", "1.0.32", "")]
    [InlineData("1.0.33", "..\\x", "--rollback")]
    [InlineData("1.0.33", "1.0.31", "--rollback")]
    public void RefusesAnUnplainOrMissingVersionAndStartsNothing(string current, string previous, string args) {
        string installed = Release("1.0.33");
        File.WriteAllText(Path.Combine(root, "current.txt"), current);
        File.WriteAllText(Path.Combine(root, "previous.txt"), previous);
        var p = Start(args);
        Programs.Answer("淘小丫", "OK");
        Programs.Exited(p);
        // Gives a late-started browser a second to write launch.txt before the check below.
        Thread.Sleep(1000);
        Assert.Equal(current, Current());
        Assert.False(File.Exists(Path.Combine(installed, "launch.txt")));
    }
}
