using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// Starts the built Setup.exe with mono, as a user would, and answers its windows with xdotool.
// The tests share the registry key and the keyboard, so they stay in this one class and never run
// at once.
public class SetupTests : IDisposable
{
    const string App = "DRAVOLIN 算力出租（内测）";
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\KKComputeInternal";
    const int Timeout = 60000;
    // Mono sets WM_NAME in Latin-1, so xdotool's patterns match the ASCII start and the spaces:
    // the message box is titled App, the dialog App + " 安装".
    const string Box = "^DRAVOLIN [^ ]*$", Dialog = "^DRAVOLIN .* ";
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.exe");
    // Under Mono the Start menu folder is relative to the working directory, which is temp here.
    readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string menu;

    public SetupTests()
    {
        menu = Path.Combine(temp, "KKComputeInternal");
        Directory.CreateDirectory(temp);
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
    }

    public void Dispose() => Directory.Delete(temp, true);

    // Starts a program in the temporary folder.
    Process Start(string file, string arguments) => Process.Start(new ProcessStartInfo(file, arguments)
        { UseShellExecute = false, WorkingDirectory = temp, RedirectStandardOutput = true });

    Process Setup(string arguments) => Start("mono", "\"" + Exe + "\" " + arguments);

    static int Exit(Process p)
    {
        if (!p.WaitForExit(Timeout))
        {
            p.Kill();
            throw new TimeoutException("no exit within " + Timeout + " ms");
        }
        return p.ExitCode;
    }

    // Runs a program to its end and returns what it printed.
    string Run(string file, string arguments)
    {
        using var p = Start(file, arguments);
        Assert.Equal(0, Exit(p));
        return p.StandardOutput.ReadToEnd();
    }

    // Waits for a visible window whose title matches pattern, focuses it and presses key.
    void Press(string pattern, string key) => Run("xdotool", "search --sync --onlyvisible --name \"" +
        pattern + "\" windowfocus --sync sleep 0.5 key " + key + " sleep 0.5");

    // Copies the text of the message box with Ctrl+C, closes it with OK and returns the text.
    string Answer()
    {
        Press(Box, "ctrl+c");
        string text = Run("xclip", "-o -selection clipboard");
        Press(Box, "Return");
        return text;
    }

    [Fact]
    public void ExtractWritesTheScriptAndFailsSilently()
    {
        string dir = Path.Combine(temp, "a", "b");
        Assert.Equal(0, Exit(Setup("/extract \"" + dir + "\"")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KKInternal.ps1")),
            File.ReadAllBytes(Path.Combine(dir, "KKInternal.ps1")));

        // A message box would wait for a key, so an exit without one shows there was none.
        string file = Path.Combine(temp, "file");
        File.WriteAllText(file, "");
        Assert.Equal(1, Exit(Setup("/extract \"" + Path.Combine(file, "sub") + "\"")));
    }

    [Fact]
    public void UninstallRemovesWhatTheRecordedInstallLeft()
    {
        string root = Path.Combine(temp, "root");
        Directory.CreateDirectory(root);
        foreach (string name in new[] { "KKInternal.ps1", "Uninstall.exe", "foreign.txt" })
            File.WriteAllText(Path.Combine(root, name), name);
        using (var k = Registry.CurrentUser.CreateSubKey(Key)) k.SetValue("InstallLocation", root);
        string desktop = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), App + ".lnk");
        Directory.CreateDirectory(Path.GetDirectoryName(desktop));
        Directory.CreateDirectory(menu);
        File.WriteAllText(desktop, "");
        File.WriteAllText(Path.Combine(menu, App + ".lnk"), "");

        using var setup = Setup("/uninstall");
        Assert.Contains("软件已卸载。", Answer());
        Assert.Equal(0, Exit(setup));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        Assert.Equal(new[] { Path.Combine(root, "foreign.txt") }, Directory.GetFileSystemEntries(root));
        Assert.False(Directory.Exists(menu));
        Assert.False(File.Exists(desktop));
    }

    [Fact]
    public void InstallCancelsOrRefusesAFolderWithoutDriveLetter()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "KKComputeInternal");
        void NothingWritten()
        {
            Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
            Assert.False(File.Exists(Path.Combine(root, "KKInternal.ps1")));
            Assert.False(Directory.Exists(menu));
        }

        using (var setup = Setup(""))
        {
            Press(Dialog, "Escape");
            Assert.Equal(0, Exit(setup));
        }
        NothingWritten();

        // The offered folder is a path of this OS, which has no drive letter.
        using (var setup = Setup(""))
        {
            Press(Dialog, "Return");
            Assert.Contains("请输入完整的本地目录路径。", Answer());
            Assert.Equal(1, Exit(setup));
        }
        NothingWritten();
    }
}
