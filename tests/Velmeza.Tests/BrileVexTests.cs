/*
 * Tests the updater end to end against the stub's static file folder: each test writes a manifest
 * and a zip package there, builds an Updater from command-line style arguments and checks what
 * lands on disk. InstallAsync first requires a newer version and then runs the install from an
 * UpdateProgressForm's Shown handler. That form runs in a message loop on TestEnvironment's UI
 * thread and is closed when the install finishes, which ends the loop. The tests rely on a shell
 * script, chmod and sleep, so they need a Unix-like system.
 */
using System.Diagnostics;
using System.IO.Compression;
using BrileVex;
using Xunit;

namespace Velmeza.Tests;

[Collection("stand-in")]
public sealed class UpdaterTests(StubServer stub)
{
    private readonly StubServer _stub = stub;

    [Fact]
    public async Task ANewerVersion_IsInstalledIntoTheAppFolder_AndTheAppStartedAgain()
    {
        var appFolder = TestEnvironment.CreateTempFolder();
        var appPath = Path.Combine(appFolder, "app.sh");
        // The script writes started.txt into its working directory, so finding the file in the app
        // folder shows that the app was started again from there.
        File.WriteAllText(appPath, "#!/bin/sh\necho started > started.txt\n");
        Process.Start("chmod", $"+x \"{appPath}\"")!.WaitForExit();
        // 1.1.7 matches --current-version in Arguments and the package holds 1.1.8, so this file
        // shows whether the package was extracted over it.
        File.WriteAllText(Path.Combine(appFolder, "version.txt"), "1.1.7");

        using (var package = ZipFile.Open(Path.Combine(_stub.UpdatesFolder, "app-1.1.8.zip"), ZipArchiveMode.Create))
        {
            WriteEntry(package, "version.txt", "1.1.8");
            WriteEntry(package, "assets/readme.txt", "yeni");
        }

        File.WriteAllText(Path.Combine(_stub.UpdatesFolder, "update-newer.json"), "{\"Version\":\"1.1.8\",\"Url\":\"app-1.1.8.zip\"}");
        // A sleeping process plays the running app whose id goes in --app-pid; after the install
        // it must have exited.
        using var app = Process.Start("sleep", "30")!;
        // A new event name per run, so an event left signalled by another run can't satisfy the
        // check.
        var shutdownEventName = $"Local\\Velmeza.Tests.{Guid.NewGuid():N}";
        using var shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, shutdownEventName);
        var updater = new Updater(Arguments("update-newer.json", appPath, app.Id, shutdownEventName));

        await InstallAsync(updater);

        // WaitOne(0) tests the state without waiting, so the updater must already have signalled
        // the event.
        Assert.True(shutdownEvent.WaitOne(0));
        Assert.True(app.HasExited);
        Assert.Equal("1.1.8", File.ReadAllText(Path.Combine(appFolder, "version.txt")));
        Assert.Equal("yeni", File.ReadAllText(Path.Combine(appFolder, "assets", "readme.txt")));
        var started = Path.Combine(appFolder, "started.txt");
        // The restarted script runs on its own, so its file is polled up to 50 times at 100 ms,
        // about five seconds.
        for (var attempt = 0; attempt < 50 && !File.Exists(started); attempt++)
        {
            Thread.Sleep(100);
        }

        Assert.True(File.Exists(started));
    }

    [Fact]
    public async Task APackageEntryOutsideTheAppFolder_IsNotWritten()
    {
        var appFolder = TestEnvironment.CreateTempFolder();
        var outsideName = $"{Guid.NewGuid():N}.txt";
        using (var package = ZipFile.Open(Path.Combine(_stub.UpdatesFolder, "app-1.1.9.zip"), ZipArchiveMode.Create))
        {
            // The entry's name climbs one level above the app folder; the assertion checks that
            // parent folder.
            WriteEntry(package, $"../{outsideName}", "dışarı");
        }

        File.WriteAllText(Path.Combine(_stub.UpdatesFolder, "update-outside.json"), "{\"Version\":\"1.1.9\",\"Url\":\"app-1.1.9.zip\"}");

        await InstallAsync(new Updater(Arguments("update-outside.json", Path.Combine(appFolder, "app.sh"), int.MaxValue, "unused")));

        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(appFolder)!, outsideName)));
    }

    [Theory]
    [InlineData("update-same.json")]
    [InlineData("no-such-manifest.json")]
    public async Task NoNewerVersionOrNoManifest_FindsNothingToInstall(string manifestName)
    {
        // update-same.json is written for both cases; the other name has no file, so the static
        // file handler answers 404, and that must also give null.
        File.WriteAllText(Path.Combine(_stub.UpdatesFolder, "update-same.json"), "{\"Version\":\"1.1.7\",\"Url\":\"app-1.1.7.zip\"}");

        // The manifest's version equals the current 1.1.7, so an equal version doesn't count as
        // newer.
        Assert.Null(await new Updater(Arguments(manifestName, "/nowhere/app.sh", 0, "unused")).FindNewerVersionAsync());
    }

    private static async Task InstallAsync(Updater updater)
    {
        var manifest = await updater.FindNewerVersionAsync();
        Assert.NotNull(manifest);
        Assert.True(TestEnvironment.RunMessageLoop(() =>
        {
            var form = new UpdateProgressForm();
            form.Shown += async (_, _) =>
            {
                await updater.InstallAsync(manifest!, form);
                form.Close();
            };
            return new ApplicationContext(form);
        }));
    }

    private string[] Arguments(string manifestName, string appPath, int appPid, string shutdownEventName) =>
    [
        "--current-version", "1.1.7",
        "--manifest-url", $"{_stub.BaseUrl}/static/downloads/win-ticket/{manifestName}",
        "--app-path", appPath,
        "--app-pid", appPid.ToString(),
        "--shutdown-event", shutdownEventName,
        "--process-name", "velmeza-no-such-process"
    ];

    private static void WriteEntry(ZipArchive package, string name, string text)
    {
        // Disposing the writer flushes the text into the entry before the archive itself is
        // disposed.
        using var writer = new StreamWriter(package.CreateEntry(name).Open());
        writer.Write(text);
    }
}
