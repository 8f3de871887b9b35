/*
 * Tests for the Mini1Repair tool, which is run both as a separate program under mono and through
 * its static helpers and window called in-process. The program runs check exit codes for
 * self-test, an unknown switch and an incomplete package. The in-process tests cover device id
 * matching, target folder checks, file digests and refusal before writing. Test parallelization is
 * disabled for the whole assembly, so every test in it runs one at a time.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Mini1RepairTests
{
    /// <summary>
    /// The files a target folder must hold to count as an install; the tests write them with
    /// placeholder text.
    /// </summary>
    static readonly string[] InstallFiles = { "简灯控制台.exe", "server.py", "standalone_wing.py", "usb_runtime_loader.py" };

    [Fact]
    public void SelfTestExitsZero()
    {
        Assert.Equal(0, Helpers.Run("Mini1Repair.exe", "--self-test").ExitCode);
    }

    [Fact]
    public void RuntimeOnlyRefusesIncompletePackage()
    {
        string target = Helpers.TempFolder();
        foreach (string name in InstallFiles) File.WriteAllText(Path.Combine(target, name), "test");
        // With every install file present but no runtime package, the runtime-only switch exits 1
        // and leaves no assets folder behind.
        Assert.Equal(1, Helpers.Run("Mini1Repair.exe", "--install-runtime-only", target).ExitCode);
        Assert.False(Directory.Exists(Path.Combine(target, "assets")));
        Exception error = Assert.ThrowsAny<Exception>(() => Mini1Repair.ValidateInputs(Helpers.TempFolder()));
        // The message ends with a CRLF line and then the relative path of the missing runtime
        // file.
        Assert.EndsWith("\r\nassets\\wing-runtime.bin", error.Message);
    }

    [Fact]
    public void UnknownArgumentExitsOne()
    {
        Assert.Equal(1, Helpers.Run("Mini1Repair.exe", "--repair").ExitCode);
    }

    [Fact]
    public void WindowShowsRepairRefusal()
    {
        string target = Helpers.TempFolder();
        string shown = null;
        Helpers.OnUiThread(delegate
        {
            RepairWindow window = new RepairWindow();
            TextBox directory = Helpers.Field<TextBox>(window, "directory");
            TextBox result = Helpers.Field<TextBox>(window, "result");
            // The work starts in Shown, once the message loop runs. Until polls every 100 ms until
            // apply is enabled again, then captures the result text and closes the window, which
            // ends Application.Run.
            window.Shown += delegate
            {
                directory.Text = target;
                Helpers.Field<Button>(window, "apply").PerformClick();
                Helpers.Until(() => Helpers.Field<Button>(window, "apply").Enabled, delegate { shown = result.Text; window.Close(); });
            };
            Application.Run(window);
        });
        Assert.StartsWith("组件包不完整或文件校验失败。", shown);
        Assert.EndsWith("assets\\wing-runtime.bin", shown);
    }

    [Fact]
    public void IsWingRules()
    {
        // Matching ignores case in the hardware prefix and rejects ids containing a quote or a
        // line break. It allows at most 200 characters in total and rejects null.
        Assert.True(Mini1Repair.IsWing("usb\\vid_03eb&pid_160b\\ABC#1"));
        Assert.False(Mini1Repair.IsWing("USB\\VID_03EB&PID_160B\\A\"B"));
        Assert.False(Mini1Repair.IsWing("USB\\VID_03EB&PID_160B\\A\r\nB"));
        string prefix = Mini1Repair.WingHardware;
        Assert.True(Mini1Repair.IsWing(prefix + new string('A', 200 - prefix.Length)));
        Assert.False(Mini1Repair.IsWing(prefix + new string('A', 201 - prefix.Length)));
        Assert.False(Mini1Repair.IsWing(null));
    }

    [Fact]
    public void ValidateTargetNamesMissingFileAndReturnsFullPath()
    {
        string target = Helpers.TempFolder();
        foreach (string name in InstallFiles) if (name != "server.py") File.WriteAllText(Path.Combine(target, name), "test");
        Exception error = Assert.ThrowsAny<Exception>(() => Mini1Repair.ValidateTarget(target));
        Assert.EndsWith("缺少 server.py", error.Message);
        File.WriteAllText(Path.Combine(target, "server.py"), "test");
        // Setting the current directory to the temp folder's parent lets a bare folder name
        // resolve, and ValidateTarget must return the full path.
        Environment.CurrentDirectory = Path.GetDirectoryName(target);
        Assert.Equal(target, Mini1Repair.ValidateTarget(Path.GetFileName(target)));
    }

    [Fact]
    public void DigestIsLowercaseHex()
    {
        string file = Path.Combine(Helpers.TempFolder(), "abc");
        File.WriteAllText(file, "abc");
        // The expected digest is all lowercase hex.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Mini1Repair.Digest(file));
    }

    [Fact]
    public void InstallRuntimeRefusesBadTargetBeforeWriting()
    {
        string target = Helpers.TempFolder();
        // The target folder holds none of the install files, so the call throws and must leave
        // that folder with no entries.
        Assert.ThrowsAny<Exception>(() => Mini1Repair.InstallRuntime(Helpers.TempFolder(), target));
        Assert.Empty(Directory.GetFileSystemEntries(target));
    }
}
