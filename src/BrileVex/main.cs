/*
 * Checks for a newer version of an app and, if one exists, installs it while showing progress.
 * Main asks Updater for a manifest synchronously, and a form appears only when one comes back. The
 * form's Shown event starts InstallAsync, which downloads the package to the temp folder, closes
 * the running app, unzips the package over the app's folder and relaunches the app. Updater
 * reports each stage through the form's three reporting methods, and the form stays open until
 * ShowCompletedState enables its OK button. Options arrive as name/value argument pairs that the
 * Updater constructor reads once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BrileVex;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var updater = new Updater(args);
        // Blocks on the check before any UI exists, so a null result ends the process with no
        // window shown.
        var manifest = updater.FindNewerVersionAsync().GetAwaiter().GetResult();
        if (manifest is null)
        {
            return;
        }

        Application.EnableVisualStyles();
        using var form = new UpdateProgressForm();
        // Install starts only once the form is on screen; InstallAsync catches its own errors, so
        // nothing escapes this async handler.
        form.Shown += async (_, _) => await updater.InstallAsync(manifest, form);
        Application.Run(form);
    }
}

/// <summary>
/// Shape of the manifest JSON, deserialized through UpdateJsonContext; Url may be relative to the
/// manifest's address.
/// </summary>
internal sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

// Reads BraraTro's arguments: --current-version, --manifest-url, --app-path, --app-pid, --shutdown-event, --process-name.
internal sealed class Updater
{
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Option names are stored without leading dashes and compared case-insensitively, so
    /// --App-Path and app-path find the same entry.
    /// </summary>
    private readonly Dictionary<string, string> _arguments = new(StringComparer.OrdinalIgnoreCase);

    public Updater(string[] args)
    {
        // Reads arguments as pairs: an odd trailing argument is ignored, and a repeated name keeps
        // its last value.
        for (var index = 0; index + 1 < args.Length; index += 2)
        {
            _arguments[args[index].TrimStart('-')] = args[index + 1];
        }
    }

    /// <summary>
    /// A missing option yields an empty string, leaving parse or request failures to the caller.
    /// </summary>
    private string Argument(string name) => _arguments.TryGetValue(name, out var value) ? value : string.Empty;

    // Null when the manifest can't be had or names no newer version: updates never block the app.
    public async Task<UpdateManifest?> FindNewerVersionAsync()
    {
        try
        {
            var json = await HttpClient.GetStringAsync(Argument("manifest-url"));
            var manifest = JsonSerializer.Deserialize(json, UpdateJsonContext.Default.UpdateManifest);
            // Version.Parse compares each part numerically, so 1.10.0 beats 1.9.0; a malformed
            // version on either side throws and lands in the catch below.
            return manifest is not null && Version.Parse(manifest.Version) > Version.Parse(Argument("current-version"))
                ? manifest
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task InstallAsync(UpdateManifest manifest, UpdateProgressForm form)
    {
        try
        {
            // A relative manifest.Url is resolved against the manifest's own address, while an
            // absolute one is used as it is.
            var packagePath = await DownloadAsync(new Uri(new Uri(Argument("manifest-url")), manifest.Url), form);
            form.ReportIndeterminate("Uygulama kapatılıyor...");
            // The app is closed only after the download finishes, so a failed download leaves it
            // running; closing and extracting run on pool threads so the form keeps repainting.
            await Task.Run(CloseApp);
            form.ReportIndeterminate("Güncelleme yükleniyor...");
            var appPath = Argument("app-path");
            var appFolder = Path.GetDirectoryName(appPath)!;
            await Task.Run(() => Extract(packagePath, appFolder));
            // Relaunch happens only after every entry was extracted; an exception in any earlier
            // step skips it and shows the error text instead.
            Process.Start(new ProcessStartInfo(appPath) { WorkingDirectory = appFolder, UseShellExecute = false });
            form.ShowCompletedState($"Güncelleme tamamlandı. Yeni sürüm: {manifest.Version}");
        }
        catch (Exception ex)
        {
            form.ShowCompletedState($"Güncelleme başarısız oldu: {ex.Message}");
        }
    }

    private static async Task<string> DownloadAsync(Uri packageUrl, UpdateProgressForm form)
    {
        // The package keeps the file name from the URL's path, under a BrileVex folder in the temp
        // directory, replacing an earlier download of the same name.
        var packagePath = Path.Combine(Path.GetTempPath(), "BrileVex", Path.GetFileName(packageUrl.LocalPath));
        Directory.CreateDirectory(Path.GetDirectoryName(packagePath)!);
        using var response = await HttpClient.GetAsync(packageUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        using var source = await response.Content.ReadAsStreamAsync();
        using var target = File.Create(packagePath);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await target.WriteAsync(buffer, 0, read);
            received += read;
            // With a length of 200000, the first 81920-byte chunk gives 81920*100/200000 = 40;
            // without a Content-Length the bar stays at 50.
            var percent = total > 0 ? (int)(received * 100 / total) : 50;
            form.ReportProgress(percent, $"Güncelleme indiriliyor... %{percent}");
        }

        return packagePath;
    }

    // Asks the app to close through its shutdown event; when it has not closed after a short wait, ends it and the processes of its name.
    private void CloseApp()
    {
        // Signalling is optional: if no event of that name exists, the code goes straight to
        // waiting on the process id.
        if (EventWaitHandle.TryOpenExisting(Argument("shutdown-event"), out var shutdownEvent))
        {
            using (shutdownEvent)
            {
                shutdownEvent.Set();
            }
        }

        Process app;
        try
        {
            // An id with no running process means the app already exited; a non-numeric id throws
            // FormatException, which fails the install.
            app = Process.GetProcessById(int.Parse(Argument("app-pid")));
        }
        catch (ArgumentException)
        {
            return;
        }

        // Gives the app five seconds to exit by itself before anything is killed.
        if (app.WaitForExit(5000))
        {
            app.Dispose();
            return;
        }

        // Under Mono another process is neither waited for nor found by its exe's name, so the app is also ended by its id.
        foreach (var process in Process.GetProcessesByName(Argument("process-name")).Prepend(app))
        {
            using (process)
            {
                // Processes that already exited, including the app if it ended after the wait, are
                // skipped; each killed one gets up to five more seconds to exit.
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
        }
    }

    // The package is a zip of the app's folder; an entry that would land outside it stops the install.
    private static void Extract(string packagePath, string appFolder)
    {
        using var archive = ZipFile.OpenRead(packagePath);
        // The trailing separator keeps a sibling folder whose name merely starts with the app
        // folder's name from passing the prefix check.
        var folderPrefix = Path.GetFullPath(appFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Entries with an empty Name are folder entries; they are skipped, and their folders are
        // created as files land in them.
        foreach (var entry in archive.Entries.Where(entry => entry.Name.Length > 0))
        {
            var targetPath = Path.GetFullPath(Path.Combine(appFolder, entry.FullName));
            if (!targetPath.StartsWith(folderPrefix, StringComparison.Ordinal))
            {
                // Files written from earlier entries stay in place; InstallAsync shows this
                // message and does not relaunch.
                throw new IOException($"Paketteki dosya klasörün dışında: {entry.FullName}");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            // Existing files are overwritten, and files in the folder that the zip lacks are left
            // untouched.
            entry.ExtractToFile(targetPath, overwrite: true);
        }
    }
}

[JsonSerializable(typeof(UpdateManifest))]
internal partial class UpdateJsonContext : JsonSerializerContext
{
}

// Taskbar-visible progress UI for update feedback.
internal sealed class UpdateProgressForm : Form
{
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _okButton;

    /// <summary>
    /// With no control box, the OK button is the only way to close the dialog, and it stays hidden
    /// and disabled until the work ends.
    /// </summary>
    public UpdateProgressForm()
    {
        Text = "Rokunet Ticket Güncelleniyor";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false;
        ShowInTaskbar = true;
        ClientSize = new Size(460, 160);
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;

        var titleLabel = new Label
        {
            AutoSize = true,
            Text = "Güncelleme bulundu",
            Font = new Font("Segoe UI Semibold", 12F, FontStyle.Bold),
            Location = new Point(24, 22)
        };

        _statusLabel = new Label
        {
            AutoSize = true,
            Text = "Şu anda güncelliyorum...",
            ForeColor = Color.FromArgb(80, 80, 80),
            Location = new Point(24, 58)
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(24, 88),
            Size = new Size(410, 24),
            Minimum = 0,
            Maximum = 100,
            Value = 5
        };

        _okButton = new Button
        {
            Text = "OK",
            Width = 90,
            Height = 34,
            Location = new Point(344, 112),
            Enabled = false,
            Visible = false,
            DialogResult = DialogResult.OK
        };
        _okButton.Click += (_, _) => Close();

        Controls.AddRange(new Control[] { titleLabel, _statusLabel, _progressBar, _okButton });
        AcceptButton = _okButton;
    }

    public void ReportProgress(int value, string statusText)
    {
        _progressBar.Style = ProgressBarStyle.Continuous;
        // Switches back from marquee to a filled bar and clamps the value into 0..100; DoEvents
        // makes the change paint at once.
        _progressBar.Value = Math.Clamp(value, _progressBar.Minimum, _progressBar.Maximum);
        _statusLabel.Text = statusText;
        Application.DoEvents();
    }

    public void ReportIndeterminate(string statusText)
    {
        _progressBar.Style = ProgressBarStyle.Marquee;
        _statusLabel.Text = statusText;
        Application.DoEvents();
    }

    /// <summary>
    /// Used for both success and failure: the bar is hidden, and enabling OK also lets
    /// OnFormClosing allow the close.
    /// </summary>
    public void ShowCompletedState(string statusText)
    {
        _progressBar.Style = ProgressBarStyle.Continuous;
        _progressBar.Value = _progressBar.Maximum;
        _progressBar.Visible = false;
        _statusLabel.Text = statusText;
        _okButton.Visible = true;
        _okButton.Enabled = true;
        _okButton.Focus();
        Application.DoEvents();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only closes started by the user are blocked; closes for any other reason pass through.
        if (!_okButton.Enabled && e.CloseReason == CloseReason.UserClosing)
        {
            // Ignore manual close attempts until the updater finishes its background work.
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }
}
