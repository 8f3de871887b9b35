/*
 * Repairs a console install from this helper's own folder by checking bundled files against
 * SHA-256 hashes, installing the wing runtime into the chosen folder's assets, copying licence
 * texts, and provisioning the bundled driver for matching devices that lack one. Mini1Repair does
 * the work: ValidateInputs must pass before InstallRuntime, which validates the target itself.
 * Repair then queries devices and calls pnputil only if matching devices were found. RepairWindow
 * runs Repair off the UI thread. Main also offers a self-test and a runtime-only command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Mini1Repair
{
    /// <summary>
    /// The runtime's hash, used for its entry in Inputs and to check both the installed file and
    /// the freshly copied temporary file.
    /// </summary>
    internal const string RuntimeHash = "86a19dfc6ab24450391610fa978f2d591f52792eeada06e0d5a32eeb41004454";
    /// <summary>
    /// Instance IDs must start with this prefix, case-insensitively, before IsWing accepts them.
    /// </summary>
    internal const string WingHardware = @"USB\VID_03EB&PID_160B\";
    /// <summary>
    /// Paths relative to the package folder, mapped to lowercase hex SHA-256. Digest also produces
    /// lowercase hex, so a plain string comparison is enough.
    /// </summary>
    private static readonly Dictionary<string, string> Inputs = new Dictionary<string, string>
    {
        { "assets\\wing-runtime.bin", RuntimeHash },
        { "driver\\onpcwing.inf", "40d861b552d1c3b2377b34a76d4adb5a38d0ffa2e2194462ba573387229f69a9" },
        { "driver\\onpcwingX64.cat", "699af3f7d17c7b1da28e47c8cb22ed5f86a375e6a6c3a25687fc4687f0a95ca7" },
        { "driver\\amd64\\WdfCoInstaller01009.dll", "18487b4ff94edccc98ed59d9fca662d4a1331c5f1e14df8db3093256dd9f1c3e" },
        { "driver\\amd64\\WinUSBCoInstaller2.dll", "981a17effddbc20377512ddaec9f22c2b7067e17a3e2a8ccf82bb7bb7b2420b6" }
    };

    /// <summary>
    /// Windows Forms and the folder browser dialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Self-test mode checks only the ID filter and target validation; it touches no
            // install folder and no device.
            if (args.Length == 1 && args[0] == "--self-test")
            {
                SelfTest();
                return 0;
            }
            // Runtime-only mode needs the target folder as the second argument. It validates the
            // package and installs the runtime, but skips the 64-bit check and driver work.
            if (args.Length == 2 && args[0] == "--install-runtime-only")
            {
                ValidateInputs(AppDomain.CurrentDomain.BaseDirectory);
                InstallRuntime(AppDomain.CurrentDomain.BaseDirectory, args[1]);
                return 0;
            }
            // Any other argument count or value is rejected, and the catch turns that into exit
            // code 1.
            if (args.Length != 0)
            {
                throw new Exception("启动参数无法识别。");
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new RepairWindow());
            return 0;
        }
        catch (Exception exception)
        {
            // Only the windowed mode shows a message box; command-line modes report failure
            // through the exit code alone.
            if (args.Length == 0)
            {
                MessageBox.Show(exception.Message, "Mini1 组件补齐", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return 1;
        }
    }

    internal static string Digest(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            // BitConverter gives "AB-01" for the bytes 0xAB 0x01; removing the dashes and lowering
            // the case gives "ab01", matching the stored hashes.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    internal static void ValidateInputs(string source)
    {
        // Stops at the first missing or mismatched file, and the message names that relative path.
        foreach (KeyValuePair<string, string> item in Inputs)
        {
            string path = Path.Combine(source, item.Key);
            if (!File.Exists(path) || Digest(path) != item.Value)
            {
                throw new Exception("组件包不完整或文件校验失败。请完整解压原组件包。\r\n" + item.Key);
            }
        }
        // The runtime's length is also checked against a fixed 34624 bytes once its hash has
        // matched.
        FileInfo info = new FileInfo(Path.Combine(source, "assets\\wing-runtime.bin"));
        if (info.Length != 34624)
        {
            throw new Exception("命令翼运行组件的文件长度无效。");
        }
    }

    internal static string ValidateTarget(string directory)
    {
        // The full path is returned, so every later path is built from an absolute folder.
        string full = Path.GetFullPath(directory);
        foreach (string required in new[] { "简灯控制台.exe", "server.py", "standalone_wing.py", "usb_runtime_loader.py" })
        {
            if (!File.Exists(Path.Combine(full, required)))
            {
                throw new Exception("请选择包含“简灯控制台.exe”的完整简灯安装目录。\r\n缺少 " + required);
            }
        }
        return full;
    }

    /// <summary>
    /// Returns false without writing anything, including licences, when the installed runtime
    /// already has the expected hash. Returns true after installing it.
    /// </summary>
    internal static bool InstallRuntime(string source, string directory)
    {
        string target = ValidateTarget(directory);
        string assets = Path.Combine(target, "assets");
        Directory.CreateDirectory(assets);
        string live = Path.Combine(assets, "wing-runtime.bin");
        if (File.Exists(live) && Digest(live) == RuntimeHash)
        {
            return false;
        }
        // The temporary name is unique, and it sits in the same assets folder, so the final
        // Replace or Move happens within one folder.
        string replacement = Path.Combine(assets, ".wing-runtime-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Overwrite is false, so an existing file with this name makes the copy throw instead
            // of being reused.
            File.Copy(Path.Combine(source, "assets\\wing-runtime.bin"), replacement, false);
            if (Digest(replacement) != RuntimeHash)
            {
                throw new Exception("写入运行组件后的校验未通过。");
            }
            if (File.Exists(live))
            {
                // File.Replace swaps in the new file and keeps the old one as a backup. The backup
                // name adds a yyyyMMdd-HHmmss timestamp and a GUID, so repeated runs never
                // collide.
                File.Replace(replacement, live, live + ".迁移前-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            }
            else
            {
                File.Move(replacement, live);
            }
        }
        finally
        {
            // Runs on success and on failure alike. After a successful Replace or Move the
            // temporary file no longer exists, so only a leftover from a failed step is removed.
            if (File.Exists(replacement))
            {
                File.Delete(replacement);
            }
        }
        string licenses = Path.Combine(target, "licenses");
        Directory.CreateDirectory(licenses);
        // Missing licence files are skipped silently; present ones overwrite any earlier copies.
        foreach (string name in new[] { "MA-Wing-EULA.txt", "MA-Wing-COMPONENTS.txt" })
        {
            string copy = Path.Combine(source, name);
            if (File.Exists(copy))
            {
                File.Copy(copy, Path.Combine(licenses, name), true);
            }
        }
        return true;
    }

    internal static bool IsWing(string identity)
    {
        // At most 200 characters. The pattern allows only letters, digits and \ & + _ . # -, so
        // quotes, spaces and line breaks are refused. The ID is later placed inside a quoted
        // pnputil argument.
        return identity != null && identity.Length <= 200 && identity.StartsWith(WingHardware, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(identity, "\\A[A-Za-z0-9\\\\&+_.#-]+\\z");
    }

    private static List<string> MissingDrivers()
    {
        List<string> identities = new List<string>();
        // Only present devices with configuration error code 28 are returned, and IsWing then
        // drops non-matching or malformed IDs.
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_PnPEntity WHERE Present = TRUE AND ConfigManagerErrorCode = 28"))
        using (ManagementObjectCollection results = searcher.Get())
        {
            foreach (ManagementBaseObject result in results)
            {
                string identity = result["PNPDeviceID"] as string;
                if (IsWing(identity))
                {
                    identities.Add(identity);
                }
            }
        }
        return identities;
    }

    private static void RunPnp(string arguments)
    {
        // UseShellExecute must be false for CreateNoWindow to apply, so pnputil runs without a
        // console window.
        ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32\\pnputil.exe"), arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using (Process process = Process.Start(info))
        {
            // Waits at most 60000 ms, that is 60 seconds. On timeout it throws while the process
            // keeps running.
            if (!process.WaitForExit(60000))
            {
                throw new Exception("Windows 驱动处理尚未结束。请等待系统完成后再刷新设备。");
            }
            // Exit code 0 and 3010 both count as success; any other code aborts the repair.
            if (process.ExitCode != 0 && process.ExitCode != 3010)
            {
                throw new Exception("Windows 未能完成驱动预配。返回代码 " + process.ExitCode + "，运行组件已保存。请查看设备管理器中的具体错误。");
            }
        }
    }

    internal static string Repair(string directory)
    {
        if (!Environment.Is64BitOperatingSystem)
        {
            throw new Exception("此组件包的原厂驱动只支持 Windows 64 位。");
        }
        // Package files are read from the executable's own folder, not from the chosen target.
        string source = AppDomain.CurrentDomain.BaseDirectory;
        ValidateInputs(source);
        bool changed = InstallRuntime(source, directory);
        // Queried only after the runtime step, so a driver failure still leaves the runtime
        // installed, as the error text in RunPnp says.
        List<string> missing = MissingDrivers();
        if (missing.Count == 0)
        {
            return (changed ? "命令翼运行组件已补齐。" : "命令翼运行组件已完整。") + "\r\n当前没有检测到匹配且缺少驱动的设备，驱动预配已跳过。\r\n请回到简灯设置，刷新设备并选择连接。";
        }
        // The driver is added once. A rescan is then requested for each affected device, and the
        // first failing call stops the remaining ones.
        RunPnp("/add-driver \"" + Path.Combine(source, "driver\\onpcwing.inf") + "\"");
        foreach (string identity in missing)
        {
            RunPnp("/scan-devices /instanceid \"" + identity + "\"");
        }
        return "命令翼运行组件已补齐，原厂驱动已预配。\r\n请回到简灯刷新设备。若 Windows 尚未完成识别，请拔插一次 USB 后再刷新。";
    }

    internal static string DefaultDirectory()
    {
        // The 64-bit registry view is tried first, then the 32-bit view. The first non-empty
        // InstallLocation wins, with trailing separators trimmed. If neither view has one, it
        // falls back to a folder under Program Files.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (RegistryKey key = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\JianDeng.Console_is1"))
        {
            string path = key == null ? null : key.GetValue("InstallLocation") as string;
            if (!String.IsNullOrEmpty(path))
            {
                return path.TrimEnd(Path.DirectorySeparatorChar);
            }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "简灯控制台");
    }

    private static void SelfTest()
    {
        // Expected: the plain matching ID is accepted, while another ID prefix, an embedded quote
        // and a CR/LF are each rejected.
        if (!IsWing("USB\\VID_03EB&PID_160B\\ABC") || IsWing("USB\\VID_0403&PID_6001\\ABC") || IsWing("USB\\VID_03EB&PID_160B\\ABC\"") || IsWing("USB\\VID_03EB&PID_160B\\a\r\nb"))
        {
            throw new Exception("Hardware ID validation failed");
        }
        string directory = Path.Combine(Path.GetTempPath(), "简灯-Mini1-验证-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // The empty temp folder must make ValidateTarget throw; the flag records that it did.
            bool invalidRejected = false;
            try
            {
                ValidateTarget(directory);
            }
            catch
            {
                invalidRejected = true;
            }
            if (!invalidRejected)
            {
                throw new Exception("Invalid target was accepted");
            }
            foreach (string required in new[] { "简灯控制台.exe", "server.py", "standalone_wing.py", "usb_runtime_loader.py" })
            {
                File.WriteAllText(Path.Combine(directory, required), "test");
            }
            // The temp path is already absolute, so GetFullPath should return it unchanged once
            // the four files exist.
            if (ValidateTarget(directory) != directory)
            {
                throw new Exception("Valid target rejected");
            }
        }
        finally
        {
            // The four files are deleted first because Directory.Delete without recursion fails on
            // a non-empty folder.
            foreach (string required in new[] { "简灯控制台.exe", "server.py", "standalone_wing.py", "usb_runtime_loader.py" })
            {
                string file = Path.Combine(directory, required);
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            Directory.Delete(directory, false);
        }
    }
}

internal sealed class RepairWindow : Form
{
    private readonly TextBox directory;
    private readonly TextBox result;
    private readonly Button apply;
    private readonly Button browse;
    /// <summary>
    /// True while a repair runs; FormClosing reads it to cancel closing until the background task
    /// finishes.
    /// </summary>
    private bool working;

    internal RepairWindow()
    {
        Text = "简灯 · Mini1 组件补齐";
        Width = 610;
        Height = 405;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        FormClosing += delegate(object sender, FormClosingEventArgs args)
        {
            if (working)
            {
                args.Cancel = true;
            }
        };
        Controls.Add(new Label
        {
            Left = 24,
            Top = 24,
            Width = 545,
            Height = 38,
            Text = "选择简灯安装目录，补齐命令翼运行组件。\r\n匹配设备缺少驱动时，会使用随包的原厂 WinUSB 驱动。"
        });
        // Prefilled from the registry lookup, or from the Program Files fallback when the registry
        // has nothing.
        directory = new TextBox
        {
            Left = 24,
            Top = 73,
            Width = 445,
            Text = Mini1Repair.DefaultDirectory()
        };
        Controls.Add(directory);
        browse = new Button
        {
            Left = 478,
            Top = 71,
            Width = 86,
            Height = 27,
            Text = "选择目录"
        };
        browse.Click += delegate
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择包含简灯控制台.exe的安装目录";
                dialog.SelectedPath = directory.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    directory.Text = dialog.SelectedPath;
                }
            }
        };
        Controls.Add(browse);
        result = new TextBox
        {
            Left = 24,
            Top = 145,
            Width = 540,
            Height = 145,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical
        };
        Controls.Add(result);
        apply = new Button
        {
            Left = 340,
            Top = 307,
            Width = 130,
            Height = 34,
            Text = "检查并补齐"
        };
        Controls.Add(apply);
        Button close = new Button
        {
            Left = 478,
            Top = 307,
            Width = 86,
            Height = 34,
            Text = "关闭"
        };
        close.Click += delegate { Close(); };
        Controls.Add(close);
        apply.Click += async delegate
        {
            working = true;
            apply.Enabled = browse.Enabled = directory.Enabled = close.Enabled = false;
            result.Text = "正在核对文件和 Windows 设备状态…";
            // The text is read on the UI thread before Task.Run, because the worker must not touch
            // controls.
            string selected = directory.Text;
            try
            {
                // The await resumes on the UI thread, so setting result.Text here and in the catch
                // stays on the control's thread. Any exception's message is shown as the result.
                result.Text = await Task.Run(delegate { return Mini1Repair.Repair(selected); });
            }
            catch (Exception exception)
            {
                result.Text = exception.Message;
            }
            finally
            {
                // Re-enables every control and allows closing, whether Repair succeeded or threw.
                working = false;
                apply.Enabled = browse.Enabled = directory.Enabled = close.Enabled = true;
            }
        };
    }
}
