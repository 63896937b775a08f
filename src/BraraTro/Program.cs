using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BraraTro;

internal static class Program
{
    private const string CurrentVersion = "1.1.7";
    private const string UpdateManifestUrl = "https://updates.example/static/downloads/win-ticket/update.json";
    private const string UpdateShutdownEventPrefix = "Local\\BraraTro.UpdateShutdown.";

    [STAThread]
    static void Main()
    {
        // The name includes this process id, so each running instance has its own event. The
        // updater receives the name on its command line.
        var shutdownEventName = $"{UpdateShutdownEventPrefix}{Environment.ProcessId}";
        // The event exists before the updater starts and stays open until Main returns.
        using var shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, shutdownEventName);
        StartUpdaterIfAvailable(shutdownEventName);
        ApplicationConfiguration.Initialize();
        using (var splash = new SplashForm())
        {
            splash.ShowDialog();
        }
        Application.Run(new TrayAppContext());
    }

    private static void StartUpdaterIfAvailable(string shutdownEventName)
    {
        try
        {
            var updaterPath = Path.Combine(AppContext.BaseDirectory, "BrileVex.exe");
            var manifestUrl = Environment.GetEnvironmentVariable("VELMEZA_UPDATE_URL") ?? UpdateManifestUrl;
            if (!File.Exists(updaterPath) || string.IsNullOrWhiteSpace(manifestUrl))
            {
                return;
            }

            // The updater runs from a timestamped copy in the temp folder, so the file in the
            // application directory is not the one executing.
            var runnerPath = CopyUpdaterToTemp(updaterPath);
            // Each value is wrapped in double quotes, so paths containing spaces stay a single
            // argument.
            var arguments =
                $"--current-version \"{CurrentVersion}\" " +
                $"--manifest-url \"{manifestUrl}\" " +
                $"--app-path \"{Application.ExecutablePath}\" " +
                $"--app-pid \"{Environment.ProcessId}\" " +
                $"--shutdown-event \"{shutdownEventName}\" " +
                "--process-name \"BraraTro\"";

            Process.Start(new ProcessStartInfo
            {
                FileName = runnerPath,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch
        {
            // Updates should never block the main tray app from starting.
        }
    }

    private static string CopyUpdaterToTemp(string updaterPath)
    {
        var tempDirectory = Path.Combine(Path.GetTempPath(), "BrileVex");
        Directory.CreateDirectory(tempDirectory);

        // The name carries a UTC timestamp down to the millisecond. Two starts in the same
        // millisecond share a name, and the second copy overwrites the first.
        var tempPath = Path.Combine(
            tempDirectory,
            $"BrileVex-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.exe");
        File.Copy(updaterPath, tempPath, overwrite: true);
        return tempPath;
    }
}
