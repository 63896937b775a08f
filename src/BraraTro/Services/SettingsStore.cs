/*
 * Reads and writes the application settings as JSON in a settings.json file under the Velmeza
 * folder of the user's roaming application data. On first run the file is created with default
 * settings.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace BraraTro;

internal sealed class SettingsStore
{
    internal static readonly string SettingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Velmeza");

    private static readonly string SettingsPath = Path.Combine(
        SettingsDirectory,
        "settings.json");

    public async Task<AppSettings> LoadOrCreateAsync()
    {
        if (!File.Exists(SettingsPath))
        {
            var settings = new AppSettings();
            await SaveAsync(settings);
            return settings;
        }

        using var stream = File.OpenRead(SettingsPath);
        var loaded = await JsonSerializer.DeserializeAsync(stream, JsonContext.Default.AppSettings);
        // A file whose JSON is the literal null gives back defaults, and those defaults are not
        // written to disk.
        return loaded ?? new AppSettings();
    }

    public async Task SaveAsync(AppSettings settings)
    {
        // The folder is created first because File.Create fails when the directory is missing.
        Directory.CreateDirectory(SettingsDirectory);
        // File.Create truncates an existing file, so the whole settings object is rewritten each
        // time.
        using var stream = File.Create(SettingsPath);
        await JsonSerializer.SerializeAsync(stream, settings, JsonContext.Default.AppSettings);
    }
}
