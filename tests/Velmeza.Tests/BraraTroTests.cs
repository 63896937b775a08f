/*
 * Tests the tray program's parts: ApiClient against the TicketStub program started by the shared
 * fixture, the two stores against the temporary config folder set up by TestEnvironment, and the
 * tray context's message loop on TestEnvironment's single UI thread. The stub prints each one-time
 * code to its console, and the sign-in test reads it from there through StubServer.WaitForLine.
 * One test reaches a private method by reflection and another rebuilds the shutdown event's name
 * as a string, so renaming either in the program breaks them without a compile error.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using BraraTro;
using Xunit;

namespace Velmeza.Tests;

/// <summary>
/// Joining this collection makes xUnit create the StubServer fixture once and pass it to the
/// constructor.
/// </summary>
[Collection("stand-in")]
public sealed class ApiClientTests(StubServer stub)
{
    private readonly StubServer _stub = stub;
    /// <summary>
    /// A new ApiClient per test, but all of them share the static HttpClient whose base address is
    /// the stub's URL.
    /// </summary>
    private readonly ApiClient _client = new();

    [Fact]
    public async Task SignIn_WithTheCodeFromTheStandIn_IsAuthenticated_AndAWrongCodeIsNot()
    {
        await _client.SendEmailOtpAsync(StubServer.Customer);
        // Takes the last word of the newest matching console line, which is the six-digit code.
        var code = _stub.WaitForLine($"OTP for {StubServer.Customer}:").Split(' ').Last();

        // The wrong code is picked to differ from the real one, for example 111111 when the real
        // code is 000000; it is tried first because a successful check removes the code on the
        // stub, after which any code fails.
        var wrong = await _client.VerifyEmailOtpAsync(StubServer.Customer, code == "000000" ? "111111" : "000000");
        var right = await _client.VerifyEmailOtpAsync(StubServer.Customer, code);

        Assert.False(wrong.Authenticated);
        Assert.True(right.Authenticated);
        Assert.Equal(StubServer.Customer, right.Email);
    }

    [Fact]
    public async Task AnUnregisteredAddress_IsForbidden_WithTheMessageTheTrayAppLooksFor()
    {
        // The stub's 403 body carries a Message, so the exception holds the server's text rather
        // than the generic fallback.
        var exception = await Assert.ThrowsAsync<ApiException>(() => _client.SendEmailOtpAsync("bilinmeyen@example.com"));

        Assert.Equal(HttpStatusCode.Forbidden, exception.StatusCode);
        Assert.Contains("Musteri kaydiniz", exception.Message);
    }

    [Fact]
    public async Task ATicketWithTwoAttachments_ArrivesWithItsNumber()
    {
        var folder = TestEnvironment.CreateTempFolder();
        var attachments = new[] { Path.Combine(folder, "log.txt"), Path.Combine(folder, "ekran.png") };
        File.WriteAllText(attachments[0], "hata kaydi");
        // Non-text bytes check that attachments arrive byte for byte.
        File.WriteAllBytes(attachments[1], new byte[] { 137, 80, 78, 71 });

        var response = await _client.CreateTicketAsync(StubServer.Customer, "Yazici", "<div>Birinci satir</div>", attachments);

        // The stub writes each ticket into a folder named after its number, so the returned number
        // finds what arrived.
        var ticketFolder = Path.Combine(_stub.DataFolder, response.Ticket!.TicketNumber!);
        Assert.Equal("hata kaydi", File.ReadAllText(Path.Combine(ticketFolder, "log.txt")));
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(Path.Combine(ticketFolder, "ekran.png")));
        Assert.Equal("<div>Birinci satir</div>", File.ReadAllText(Path.Combine(ticketFolder, "description.html")));
    }

    // The tray app's own sending, refused for an unregistered address: its message is dismissed and the progress dialog must close.
    [Fact]
    public void ARefusedTicket_ClosesItsProgressDialog()
    {
        // Fails if the loop hasn't ended within 15 seconds.
        Assert.True(TestEnvironment.RunMessageLoop(() =>
        {
            var context = new TrayAppContext();
            var dismiss = new System.Windows.Forms.Timer { Interval = 300 };
            // While started, closes every open form other than the progress dialog every 300 ms.
            dismiss.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(form => form is not TicketProgressForm).ToList().ForEach(form => form.Close());
            var send = new System.Windows.Forms.Timer { Interval = 300 };
            send.Tick += (_, _) =>
            {
                // Disposing on the first tick makes this timer fire only once.
                send.Dispose();
                dismiss.Start();
                // The method is private, so it is found by reflection; the argument array must
                // match its parameters in count and order.
                typeof(TrayAppContext).GetMethod("CreateTicketWithProgressAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(context, ["kayitsiz@example.com", "Yazici", "Birinci satir", Array.Empty<string>()]);
                dismiss.Dispose();
                // Ends the message loop that RunMessageLoop started, which is what lets it return
                // true.
                context.ExitThread();
            };
            send.Start();
            return context;
        }, 15000));
    }
}

/// <summary>
/// The stores write under SettingsStore.SettingsDirectory, which the module initializer's config
/// folder redirects away from the user's own.
/// </summary>
public sealed class StoreTests
{
    [Fact]
    public async Task SettingsStore_KeepsTheSignIn_AndTheLogOut()
    {
        var store = new SettingsStore();
        var settings = await store.LoadOrCreateAsync();
        settings.Email = "ali@example.com";
        settings.Authenticated = true;
        await store.SaveAsync(settings);
        Assert.True((await store.LoadOrCreateAsync()).Authenticated);

        settings.Authenticated = false;
        await store.SaveAsync(settings);

        var loaded = await store.LoadOrCreateAsync();
        Assert.Equal("ali@example.com", loaded.Email);
        Assert.False(loaded.Authenticated);
    }

    [Fact]
    public async Task MachineInfoStore_ReturnsThisComputersSection_AndKeepsItBesideTheSettings()
    {
        var section = await new MachineInfoStore().GetTicketSectionAsync();

        Assert.StartsWith("--- İstemci Bilgileri ---", section);
        Assert.Contains($"Bilgisayar Adı: {Environment.MachineName}", section);
        // Reading machine.json directly shows the section was also saved to disk.
        var kept = JsonDocument.Parse(File.ReadAllText(Path.Combine(SettingsStore.SettingsDirectory, "machine.json")));
        Assert.Equal(Environment.MachineName, kept.RootElement.GetProperty("MachineName").GetString());
    }
}

public sealed class TrayAppTests
{
    /// <summary>
    /// The last case refuses a display-name form even though it contains a valid address.
    /// </summary>
    [Theory]
    [InlineData("ali@example.com", true)]
    [InlineData("", false)]
    [InlineData("ali.example.com", false)]
    [InlineData("Ali <ali@example.com>", false)]
    public void Validators_AcceptOnlyAPlainAddress(string email, bool valid)
        => Assert.Equal(valid, Validators.IsValidEmail(email));

    [Fact]
    public void TheShutdownEvent_EndsTheTrayAppsMessageLoop()
    {
        // The event is set before the tray context exists and its name embeds this process's id,
        // so the loop ending shows that the context reacts to an event that was already signalled.
        using var shutdownEvent = new EventWaitHandle(false, EventResetMode.ManualReset, $"Local\\BraraTro.UpdateShutdown.{Process.GetCurrentProcess().Id}");
        shutdownEvent.Set();

        Assert.True(TestEnvironment.RunMessageLoop(() => new TrayAppContext()));
    }
}
