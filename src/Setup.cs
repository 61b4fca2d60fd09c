/*
 * Installs, extracts or uninstalls a per-user client that ships as a PowerShell script embedded in
 * this executable. Main picks the mode from its arguments. With "/extract" it only writes the
 * script. With "/uninstall" it removes the shortcuts, the files and the registry entry. Otherwise
 * it asks for a folder, checks it, extracts the script, creates shortcuts, copies itself there as
 * Uninstall.exe and registers an uninstall entry. The InstallLocation value under Key is the state
 * that links one run to the next.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Drawing;

internal static class Setup
{
    /// <summary>
    /// Offered in the dialog only when no InstallLocation is recorded; otherwise the previous
    /// folder is proposed.
    /// </summary>
    static readonly string DefaultRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "KKComputeInternal");
    static readonly string Menu = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "KKComputeInternal");
    static readonly string DesktopLink = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), App + ".lnk");
    const string App = "DRAVOLIN 算力出租（内测）";
    /// <summary>
    /// Kept under HKCU, so no elevation is needed; InstalledPath reads it, Main writes it and
    /// uninstall deletes it.
    /// </summary>
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\KKComputeInternal";

    static string InstalledPath()
    {
        using var k = Registry.CurrentUser.OpenSubKey(Key);
        // Null when the key is missing or the value is not a string, and Main then falls back to
        // DefaultRoot.
        return k == null ? null : k.GetValue("InstallLocation") as string;
    }

    /// <summary>
    /// A null or empty root means nothing is recorded, and a missing folder has nothing left, so
    /// there is nothing to remove.
    /// </summary>
    static void RemoveFiles(string root)
    {
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
        // Only the two files this installer writes are deleted, and the folder goes only when
        // nothing else is left in it.
        File.Delete(Path.Combine(root, "KKInternal.ps1"));
        File.Delete(Path.Combine(root, "Uninstall.exe"));
        if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length == 0)
            Directory.Delete(root);
    }

    /// <summary>
    /// The root passed in is shown as the proposed path, and root and desktop are written back even
    /// on cancel; Main discards them when this returns false.
    /// </summary>
    static bool ChooseOptions(ref string root, out bool desktop)
    {
        using var dialog = new Form
        {
            Text = App + " 安装",
            ClientSize = new Size(600, 175),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var label = new Label { Text = "安装路径", AutoSize = true, Left = 18, Top = 18 };
        var path = new TextBox { Text = root, Left = 18, Top = 44, Width = 462,
            AccessibleName = "安装路径" };
        var browse = new Button { Text = "浏览…", Left = 492, Top = 41, Width = 88 };
        browse.Click += delegate
        {
            using var f = new FolderBrowserDialog();
            f.Description = "选择安装目录";
            // The browser starts in the typed folder only if that folder exists.
            if (Directory.Exists(path.Text)) f.SelectedPath = path.Text;
            if (f.ShowDialog(dialog) == DialogResult.OK) path.Text = f.SelectedPath;
        };
        var check = new CheckBox { Text = "在桌面创建快捷方式", Checked = true,
            AutoSize = true, Left = 18, Top = 84 };
        var ok = new Button { Text = "安装", DialogResult = DialogResult.OK,
            Left = 392, Top = 126, Width = 88 };
        var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel,
            Left = 492, Top = 126, Width = 88 };
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        dialog.Controls.AddRange(new Control[] { label, path, browse, check, ok, cancel });
        bool accepted = dialog.ShowDialog() == DialogResult.OK;
        root = path.Text.Trim();
        desktop = check.Checked;
        return accepted;
    }

    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            // Writes the script without any dialog; errors in this mode are not shown, only exit
            // code 1.
            if (args.Length == 2 && args[0] == "/extract")
            {
                Extract(args[1]);
                return 0;
            }
            // Removes the Start menu link and that folder only when it exists, deleting the folder
            // only when it is empty.
            if (args.Length == 1 && args[0] == "/uninstall")
            {
                if (Directory.Exists(Menu)) File.Delete(Path.Combine(Menu, App + ".lnk"));
                if (Directory.Exists(Menu) && Directory.GetFileSystemEntries(Menu).Length == 0)
                    Directory.Delete(Menu);
                File.Delete(DesktopLink);
                RemoveFiles(InstalledPath());
                // Passing false keeps a missing key from throwing.
                Registry.CurrentUser.DeleteSubKeyTree(Key, false);
                MessageBox.Show("软件已卸载。设备凭证可在卸载前通过客户端撤销。", App);
                return 0;
            }
            string oldRoot = InstalledPath();
            string root = oldRoot ?? DefaultRoot;
            bool desktop;
            if (!ChooseOptions(ref root, out desktop)) return 0;
            // Only drive-letter paths pass, such as "C:\Tools" or "C:/Tools"; "\\server\share"
            // fails the colon check and "C:Tools" fails the third character.
            if (!Path.IsPathRooted(root) || root.Length < 3 || root[1] != ':' ||
                (root[2] != Path.DirectorySeparatorChar && root[2] != '/'))
                throw new InvalidOperationException("请输入完整的本地目录路径。");
            // Trimming makes "D:\Apps\" equal "D:\Apps" for the comparison below; a bare "C:\"
            // becomes "C:", length 2, and is rejected.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (root.Length <= 2) throw new InvalidOperationException("请选择磁盘下的文件夹。");
            // True whenever oldRoot is null, so a first install also checks for clashing files.
            bool changingDirectory = !string.Equals(oldRoot, root, StringComparison.OrdinalIgnoreCase);
            // A different folder that already holds these names is refused, so existing files are
            // not overwritten.
            if (changingDirectory && (File.Exists(Path.Combine(root, "KKInternal.ps1")) ||
                File.Exists(Path.Combine(root, "Uninstall.exe"))))
                throw new InvalidOperationException("该目录有同名文件，请另选目录。");

            Extract(root);
            Directory.CreateDirectory(Menu);
            string script = Path.Combine(root, "KKInternal.ps1");
            string powershell = Path.Combine(Environment.SystemDirectory,
                @"WindowsPowerShell\v1.0\powershell.exe");
            // The script path is quoted so folders with spaces work.
            string arguments =
                "-NoProfile -ExecutionPolicy RemoteSigned -WindowStyle Hidden -File \"" + script + "\"";
            CreateShortcut(Path.Combine(Menu, App + ".lnk"), powershell, arguments, root);
            if (desktop) CreateShortcut(DesktopLink, powershell, arguments, root);
            else File.Delete(DesktopLink);

            string uninstaller = Path.Combine(root, "Uninstall.exe");
            // Copies this executable so the uninstall entry can run it with "/uninstall".
            File.Copy(Assembly.GetExecutingAssembly().Location, uninstaller, true);
            // Runs a GUID-named copy from TEMP and waits for it to finish, so Uninstall.exe and
            // its folder can be deleted; single quotes are doubled for the PowerShell literal.
            string uninstall = "\"" + powershell + "\" -NoProfile -WindowStyle Hidden -Command " +
                "\"$t=Join-Path $env:TEMP ('KKRemove-'+[guid]::NewGuid()+'.exe'); " +
                "Copy-Item -LiteralPath '" + uninstaller.Replace("'", "''") + "' -Destination $t; " +
                "Start-Process -FilePath $t -ArgumentList '/uninstall' -Wait; Remove-Item -LiteralPath $t\"";
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("DisplayName", App);
                k.SetValue("DisplayVersion", "0.2.3");
                k.SetValue("UninstallString", uninstall);
                k.SetValue("InstallLocation", root);
                // These DWORD values of 1 tell Windows the entry offers no modify or repair.
                k.SetValue("NoModify", 1);
                k.SetValue("NoRepair", 1);
            }
            // Old files are removed only after the new install and registry entry succeed, so an
            // earlier failure leaves the old install in place.
            if (changingDirectory) RemoveFiles(oldRoot);
            MessageBox.Show("安装完成。请从开始菜单或桌面打开客户端。", App);
            return 0;
        }
        catch (Exception ex)
        {
            if (args.Length == 0 || args[0] != "/extract")
                MessageBox.Show(ex.Message, App);
            return 1;
        }
    }

    static void Extract(string directory)
    {
        Directory.CreateDirectory(directory);
        string script = Path.Combine(directory, "KKInternal.ps1");
        // File.Create overwrites a script already there, so reinstalling into the same folder
        // refreshes it.
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("KKInternal.ps1"))
        using (var f = File.Create(script)) s.CopyTo(f);
    }

    static void CreateShortcut(string path, string target, string arguments, string root)
    {
        // Passing true makes the lookup throw if WScript.Shell is not registered, rather than
        // return null.
        Type t = Type.GetTypeFromProgID("WScript.Shell", true);
        dynamic shell = Activator.CreateInstance(t);
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = target;
        link.Arguments = arguments;
        link.WorkingDirectory = root;
        link.Save();
        // Releases both COM objects at once instead of waiting for garbage collection.
        Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
    }
}
