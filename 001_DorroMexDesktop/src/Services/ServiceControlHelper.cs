/*
 * Helps the desktop app find the agent executable, query and control the agent's Windows service,
 * launch the agent without a service, and switch the desktop app's per-user autostart.
 * FindAgentExecutable is the lookup shared by RunElevatedAgentCommand and
 * StartPortableAgentBackground, while status queries and service commands go through sc.exe. The
 * process and registry methods catch every exception and turn it into false, a fallback status
 * string or no change, so callers never see a thrown error from them.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace DorroMex.Desktop.Services;

public static class ServiceControlHelper
{
    public const string AgentServiceName = "DorroMexAgent";

    /// <summary>
    /// Checks the app's own folder first, then a Debug and a Release build folder four levels up,
    /// and returns the first path that exists or null.
    /// </summary>
    public static string? FindAgentExecutable()
    {
        var baseDir = AppContext.BaseDirectory;
        var local = Path.Combine(baseDir, "DorroMex.Agent.exe");
        if (File.Exists(local)) return local;

        // Geliştirme ortamı proje yolları
        var dev1 = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "002_DorroMexAgent", "bin", "Debug", "net10.0", "DorroMex.Agent.exe"));
        if (File.Exists(dev1)) return dev1;

        var dev2 = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "002_DorroMexAgent", "bin", "Release", "net10.0", "DorroMex.Agent.exe"));
        if (File.Exists(dev2)) return dev2;

        return null;
    }

    public static string GetWindowsServiceStatusTr()
    {
        try
        {
            // The service name is written literally in the arguments, so it must stay in step with
            // AgentServiceName.
            var psInfo = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = "query DorroMexAgent",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psInfo);
            if (proc == null) return "Bilinmiyor";
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe;
            // the 3-second wait then only bounds the exit.
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(3000);

            // RUNNING is tested first. Any other output, such as the error sc prints when the
            // service does not exist, maps to the not-installed string.
            if (output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)) return "Çalışıyor (Otomatik Başlangıç)";
            if (output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase)) return "Durduruldu";
            if (output.Contains("START_PENDING", StringComparison.OrdinalIgnoreCase)) return "Başlatılıyor...";
            return "Kurulu Değil";
        }
        catch { return "Bilinmiyor"; }
    }

    /// <summary>
    /// The runas verb needs UseShellExecute and brings up the elevation prompt. The result is false
    /// when no executable is found, the prompt is declined and Process.Start throws, the exit code
    /// is non-zero, or the process is still running after 15 seconds so that reading ExitCode
    /// throws.
    /// </summary>
    public static bool RunElevatedAgentCommand(string arguments)
    {
        var exe = FindAgentExecutable();
        if (exe == null) return false;

        try
        {
            var psInfo = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas" // Yönetici izni ister
            };
            using var proc = Process.Start(psInfo);
            proc?.WaitForExit(15000);
            return proc?.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Same elevation path as RunElevatedAgentCommand, with sc.exe as the target and a 10-second
    /// limit before ExitCode is read.
    /// </summary>
    public static bool RunElevatedSc(string arguments)
    {
        try
        {
            var psInfo = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using var proc = Process.Start(psInfo);
            proc?.WaitForExit(10000);
            return proc?.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Starts the agent as a hidden child process and does not wait for it; true only means the
    /// launch call did not throw.
    /// </summary>
    public static bool StartPortableAgentBackground()
    {
        var exe = FindAgentExecutable();
        if (exe == null) return false;
        try
        {
            var psInfo = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            Process.Start(psInfo);
            return true;
        }
        catch { return false; }
    }

    // Desktop Kullanıcı Otostartı (Registry Run Key)
    private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunRegistryKey = "DorroMexDesktop";

    /// <summary>
    /// Any non-blank string under the Run value counts as enabled; the path inside it is not
    /// checked.
    /// </summary>
    public static bool IsDesktopAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, false);
            var val = key?.GetValue(RunRegistryKey) as string;
            return !string.IsNullOrWhiteSpace(val);
        }
        catch { return false; }
    }

    /// <summary>
    /// Enabling writes the quoted current process path followed by --minimized, and does nothing if
    /// that path is unknown. Disabling deletes the value without throwing when it is absent, and a
    /// missing Run key leaves everything unchanged.
    /// </summary>
    public static void SetDesktopAutoStart(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, true);
            if (key == null) return;

            if (enabled)
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    key.SetValue(RunRegistryKey, $"\"{exePath}\" --minimized");
                }
            }
            else
            {
                key.DeleteValue(RunRegistryKey, false);
            }
        }
        catch { }
    }
}
