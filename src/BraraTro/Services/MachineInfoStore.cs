/*
 * Collects a fresh snapshot of this computer on each call, writes it as JSON beside the settings
 * and returns the same values as plain text lines. MachineSnapshot is both the record that is
 * serialized and the source of the text, so the saved file and the returned section hold identical
 * values. Every call overwrites the previous file.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BraraTro;

/// <summary>
/// Property names are the JSON names; the tests read MachineName back from the saved file.
/// </summary>
internal sealed class MachineSnapshot
{
    public string MachineName { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string DomainName { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public bool Is64BitOperatingSystem { get; set; }
    public int ProcessorCount { get; set; }
    public List<string> IpAddresses { get; set; } = new();
    public DateTimeOffset CollectedAt { get; set; }
}

internal sealed class MachineInfoStore
{
    private static readonly string SnapshotPath = Path.Combine(SettingsStore.SettingsDirectory, "machine.json");

    public async Task<string> GetTicketSectionAsync()
    {
        // Only adapters that are up and not loopback are used, and only their IPv4 unicast
        // addresses; with no such adapter the list is empty and the text shows a dash.
        var snapshot = new MachineSnapshot
        {
            MachineName = Environment.MachineName,
            UserName = Environment.UserName,
            DomainName = Environment.UserDomainName,
            OsVersion = Environment.OSVersion.VersionString,
            Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
            ProcessorCount = Environment.ProcessorCount,
            IpAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => address.Address.ToString())
                .ToList(),
            CollectedAt = DateTimeOffset.Now
        };

        // The folder is created first because File.Create does not create missing directories.
        Directory.CreateDirectory(SettingsStore.SettingsDirectory);
        // File.Create truncates an existing file, so the new snapshot replaces the last one.
        using (var stream = File.Create(SnapshotPath))
        {
            await JsonSerializer.SerializeAsync(stream, snapshot, JsonContext.Default.MachineSnapshot);
        }

        var builder = new StringBuilder();
        builder.AppendLine("--- İstemci Bilgileri ---");
        builder.AppendLine($"Bilgisayar Adı: {snapshot.MachineName}");
        builder.AppendLine($"Kullanıcı: {snapshot.DomainName}\\{snapshot.UserName}");
        builder.AppendLine($"İşletim Sistemi: {snapshot.OsVersion} ({(snapshot.Is64BitOperatingSystem ? "64" : "32")} bit)");
        builder.AppendLine($"İşlemci Sayısı: {snapshot.ProcessorCount}");
        builder.AppendLine($"IPv4 Adresleri: {(snapshot.IpAddresses.Count == 0 ? "-" : string.Join(", ", snapshot.IpAddresses))}");
        // Append rather than AppendLine, so the section ends without a trailing newline; zzz
        // prints the UTC offset, such as +03:00.
        builder.Append($"Toplama Zamanı: {snapshot.CollectedAt:yyyy-MM-dd HH:mm:ss zzz}");
        return builder.ToString();
    }
}
