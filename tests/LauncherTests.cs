/*
 * Tests the built launcher in two ways: by running copies of it as child processes, and by calling
 * its InstanceName and FolderId helpers directly. Each child gets a chosen PATH and the
 * per-process instance tag, and the tests check its exit codes, the PowerShell command line it
 * builds, and how it backs off when a cell is already running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// One class, so the tests that set MIDNIGHT_SELECT_CELL_INSTANCE in-process never run in parallel.
public class LauncherTests
{
    /// <summary>
    /// The process id keeps the mutex name apart from other test runs going on at the same time.
    /// </summary>
    private static readonly string Tag = "T" + Environment.ProcessId;
    private static readonly string SystemPath = Environment.GetEnvironmentVariable("PATH");

    public LauncherTests()
    {
        // xUnit builds a new instance for each test, so this restores the tag after
        // InstanceNameAppendsOnlyValidTags changes it.
        Environment.SetEnvironmentVariable("MIDNIGHT_SELECT_CELL_INSTANCE", Tag);
    }

    // A new folder holding a copy of the built launcher, with an empty cell-tray.ps1 when asked.
    private static string Cell(bool script)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in new[] { "Launcher", "Launcher.dll", "Launcher.runtimeconfig.json" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));
        }
        if (script)
        {
            File.WriteAllText(Path.Combine(dir, "cell-tray.ps1"), "");
        }
        return dir;
    }

    private static int Run(string dir, string path, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(dir, "Launcher"), args);
        info.Environment["PATH"] = path;
        info.Environment["MIDNIGHT_SELECT_CELL_INSTANCE"] = Tag;
        using (Process launcher = Process.Start(info))
        {
            launcher.WaitForExit();
            return launcher.ExitCode;
        }
    }

    [Fact]
    public void StartForwardsKnownFlagsToHiddenPowerShell()
    {
        string dir = Cell(true);
        string bin = Directory.CreateTempSubdirectory().FullName;
        string log = Path.Combine(bin, "args");
        // The recorder stands where the launcher looks for powershell.exe: one file name with backslashes.
        string recorder = Path.Combine(bin, "WindowsPowerShell\\v1.0\\powershell.exe");
        // The recorder writes to a temporary file and then renames it, so the polling loop only
        // ever sees a complete log.
        File.WriteAllText(recorder, "#!/bin/sh\necho \"$*\" > " + log + ".new && mv " + log + ".new " + log + "\n");
        File.SetUnixFileMode(recorder, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        // bin goes first on PATH, and the unknown flag --bogus should be dropped while the
        // launcher still exits 0.
        Assert.Equal(0, Run(dir, bin + ":" + SystemPath, "--open-dashboard", "--bogus", "--activate", "--no-start"));
        // Waits up to 100 × 100 ms = 10 s, because the recorder may finish after the launcher has
        // exited.
        for (int i = 0; i < 100 && !File.Exists(log); i++)
        {
            Thread.Sleep(100);
        }
        Assert.Equal(
            "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File " + dir
                + "/cell-tray.ps1 -OpenDashboard -Activate -NoStart\n",
            File.ReadAllText(log));
    }

    [Fact]
    public void ExitCodesTellMissingScriptFromMissingPowerShell()
    {
        Assert.Equal(2, Run(Cell(false), SystemPath));
        Assert.Equal(1, Run(Cell(true), SystemPath));
    }

    [Fact]
    public void RunningCellIsNotStartedAgain()
    {
        string dir = Cell(true);
        // Holding the named mutex stands for a running cell, so the launcher exits 0 even when
        // flags are passed. Once the mutex is released, it carries on and fails with 1, as in the
        // missing-PowerShell case.
        using (new Mutex(false, Launcher.InstanceName()))
        {
            Assert.Equal(0, Run(dir, SystemPath));
            Assert.Equal(0, Run(dir, SystemPath, "--activate", "--open-dashboard"));
        }
        Assert.Equal(1, Run(dir, SystemPath));
    }

    [Fact]
    public void InstanceNameAppendsOnlyValidTags()
    {
        Assert.Equal("Global\\MidnightSelectCellTray-" + Tag, Launcher.InstanceName());
        // An empty tag, a hyphenated tag and a 41-character tag each fall back to the bare name.
        foreach (string tag in new[] { "", "B-2", new string('a', 41) })
        {
            Environment.SetEnvironmentVariable("MIDNIGHT_SELECT_CELL_INSTANCE", tag);
            Assert.Equal("Global\\MidnightSelectCellTray", Launcher.InstanceName());
        }
    }

    [Fact]
    public void FolderIdIgnoresCase()
    {
        string id = Launcher.FolderId("/Cells/Alpha");
        Assert.Equal(id, Launcher.FolderId("/cells/ALPHA"));
        // The expected id is the first 16 hex characters (8 bytes) of the SHA-256 of the
        // lowercased path.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("/cells/alpha"))).Substring(0, 16), id);
    }
}
