/*
 * Prepares the test process and gives all tests one shared UI thread. The module initializer sets
 * two environment variables: a fresh config folder, and an API URL on a free loopback port that
 * both ApiClient's static HttpClient and StubServer read. RunMessageLoop queues work to a single
 * background STA thread that runs queued actions one after another, so message loops never
 * overlap. StubServer starts the TicketStub program on that URL and lets tests wait for lines it
 * prints.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

// Mono's Windows Forms runs one message loop at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velmeza.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// A single queue for the whole run; its consumer thread lives as long as the process.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    // Settings and the machine snapshot go under a temporary folder, not the user's own (Mono reads XDG_CONFIG_HOME),
    // and ApiClient is pointed at the stand-in's port before anything creates it.
#pragma warning disable CS0436 // BraraTro and BrileVex each show Polyfill's copy too; this one is the test assembly's own.
    [ModuleInitializer]
#pragma warning restore CS0436
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", CreateTempFolder());
        // Port 0 makes the system pick a free port; the listener is stopped at once so the stub
        // can bind that port later.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("VELMEZA_API_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
        listener.Stop();
    }

    /// <summary>
    /// Each call makes a new GUID-named folder under the system temp folder.
    /// </summary>
    public static string CreateTempFolder()
        => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "velmeza-tests", Guid.NewGuid().ToString("N"))).FullName;

    // Runs a message loop, as the programs do, on the one thread that all of them share; false when it has not ended in time.
    public static bool RunMessageLoop(Func<ApplicationContext> createContext, int timeoutMilliseconds = 30000)
    {
        // If the timeout passes first, the loop keeps running on the UI thread, and later calls
        // queue behind it.
        var ended = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            // The context is created on the UI thread, so the forms and timers it makes belong to
            // that thread.
            Application.Run(createContext());
            ended.Set();
        });
        return ended.Wait(timeoutMilliseconds);
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        // Runs each queued action to completion before taking the next; an exception escaping an
        // action is not caught here.
        var thread = new Thread(() =>
        {
            foreach (var action in work.GetConsumingEnumerable())
            {
                action();
            }
        })
        {
            IsBackground = true
        };
        // Windows Forms needs a single-threaded apartment, and it must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }
}

/// <summary>
/// Names the xUnit collection whose classes share one StubServer.
/// </summary>
[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StubServer>
{
}

// The ticket and update service stand-in (stubs/TicketStub), started once for the tests that use it.
public sealed class StubServer : IDisposable
{
    public const string Customer = "ali@example.com";
    private readonly List<string> _output = new();
    private readonly Process _process;

    /// <summary>
    /// Read from the variable the module initializer set, so the stub listens where ApiClient
    /// sends.
    /// </summary>
    public string BaseUrl { get; } = Environment.GetEnvironmentVariable("VELMEZA_API_URL")!;
    public string DataFolder { get; } = TestEnvironment.CreateTempFolder();
    public string UpdatesFolder { get; } = TestEnvironment.CreateTempFolder();

    public StubServer()
    {
        var baseDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
        var root = baseDirectory;
        // Climbs from the test output folder to the first folder holding a .slnx file; the loop
        // assumes such a folder exists above it.
        while (root.GetFiles("*.slnx").Length == 0)
        {
            root = root.Parent!;
        }

        // Reuses the test build's configuration folder name, for example Debug when the tests run
        // from bin/Debug/net48, so the stub must already be built in that configuration.
        var stubPath = Path.Combine(root.FullName, "stubs", "TicketStub", "bin", baseDirectory.Parent!.Name, "net10.0", "TicketStub.dll");
        _process = Process.Start(new ProcessStartInfo(
            "dotnet",
            $"\"{stubPath}\" --urls {BaseUrl} --customers {Customer} --data \"{DataFolder}\" --updates \"{UpdatesFolder}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // Output arrives on another thread, hence the lock; a null Data at the end of the stream
        // is stored as an empty line.
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_output)
            {
                _output.Add(e.Data ?? string.Empty);
            }
        };
        _process.BeginOutputReadLine();
        // Blocks the fixture until the stub logs that it is listening, so no test calls it before
        // the port is bound.
        WaitForLine("Now listening");
    }

    public string WaitForLine(string start)
    {
        // Polls up to 300 times at 100 ms, about 30 seconds, and returns the newest line that
        // starts with the text after leading spaces, so a later OTP line wins over an earlier one.
        for (var attempt = 0; attempt < 300; attempt++)
        {
            lock (_output)
            {
                var line = _output.LastOrDefault(output => output.TrimStart().StartsWith(start, StringComparison.Ordinal));
                if (line is not null)
                {
                    return line;
                }
            }

            Thread.Sleep(100);
        }

        throw new TimeoutException($"The stand-in printed no line starting with \"{start}\".");
    }

    public void Dispose()
    {
        // Kill without arguments ends only the dotnet process started here.
        _process.Kill();
        _process.Dispose();
    }
}
