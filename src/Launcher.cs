using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static class Launcher
{
    [STAThread]
    private static int Main(string[] args)
    {
        string home = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string script = Path.Combine(home, "cell-tray.ps1");
        if (!File.Exists(script))
        {
            // Exit code 2 means the script is missing; 1 means PowerShell could not be started.
            return 2;
        }

        string extra = "";
        bool open = false;
        bool activate = false;
        foreach (string arg in args)
        {
            if (arg == "--open-dashboard")
            {
                extra += " -OpenDashboard";
                open = true;
            }
            else if (arg == "--activate")
            {
                extra += " -Activate";
                activate = true;
            }
            else if (arg == "--no-start")
            {
                extra += " -NoStart";
            }
        }

        // A cell already running is signalled instead of started again.
        if (SignalRunningCell(home, activate, open))
        {
            return 0;
        }

        string powerShell = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell\\v1.0\\powershell.exe");

        var info = new ProcessStartInfo(
            powerShell,
            "-NoProfile -STA -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + script + "\"" + extra);
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.WorkingDirectory = home;

        try
        {
            // The launcher does not wait; it exits as soon as PowerShell starts, and the handle is
            // released right away.
            using (Process.Start(info)) { }
            return 0;
        }
        catch (Exception)
        {
            return 1;
        }
    }

    // SHA-256 of the lower-cased folder path, first 8 bytes as hex.
    public static string FolderId(string home)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Lower-casing first makes paths differing only in case map to the same id.
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(home.ToLowerInvariant()));
            var sb = new StringBuilder();
            // Eight bytes give 16 hex characters, e.g. bytes 0x0a,0xff become "0aff".
            for (int i = 0; i < 8; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }

    // The single-instance Global\ mutex name for this cell, plus the
    // MIDNIGHT_SELECT_CELL_INSTANCE copy number when that environment variable
    // is a valid instance tag.
    public static string InstanceName()
    {
        string name = "MidnightSelectCellTray";
        string instance = Environment.GetEnvironmentVariable("MIDNIGHT_SELECT_CELL_INSTANCE");
        if (!String.IsNullOrEmpty(instance)
            && instance.Length <= 40
            && System.Text.RegularExpressions.Regex.IsMatch(instance, "^[A-Za-z0-9]+$"))
        {
            name += "-" + instance;
        }
        return "Global\\" + name;
    }

    // Returns true when a running cell was found (and, when asked, signalled to
    // activate or to open the dashboard). Returns false when no cell runs, so a
    // normal start proceeds.
    private static bool SignalRunningCell(string home, bool activate, bool open)
    {
        string name = InstanceName();
        Mutex owner;
        try
        {
            // Names come from InstanceName, so an invalid or missing MIDNIGHT_SELECT_CELL_INSTANCE
            // falls back to the shared base name rather than failing.
            if (!Mutex.TryOpenExisting(name, out owner))
            {
                return false;
            }
            // Only the mutex's existence matters here; the handle is released at once, so this
            // process never holds it.
            owner.Dispose();
        }
        catch (UnauthorizedAccessException)
        {
            // The mutex exists but cannot be opened: a cell is running.
            return true;
        }
        catch (Exception)
        {
            // Mutex query failed: assume NOT running.
            return false;
        }

        // With neither flag, a running cell just makes the launcher exit 0; --no-start alone takes
        // this path.
        if (!activate && !open)
        {
            return true;
        }

        EventWaitHandle signal;
        try
        {
            // Only one event is signalled: with both --activate and --open-dashboard, the
            // "-Activate" event wins and no "-Open" event is set.
            if (!EventWaitHandle.TryOpenExisting(name + (activate ? "-Activate" : "-Open"), out signal))
            {
                // A missing event still means a cell is running, so the start is skipped without
                // signalling.
                return true;
            }
            using (signal)
            {
                signal.Set();
            }
        }
        catch (Exception)
        {
            // Signalling is best effort.
        }
        return true;
    }
}
