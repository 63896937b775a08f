// Stand-in for the Velmeza ticket service and update server, for local runs and tests only: the real ones
// can't be had here. It answers ApiClient's three calls and serves the updater's files, nothing else.
//   --customers a@x.com,b@y.com   the registered customers
//   --data FOLDER                 where tickets and their attachments are written
//   --updates FOLDER              served at /static/downloads/win-ticket/ (update.json and packages)
// The one-time codes are printed on the console in place of an e-mail.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var customers = new HashSet<string>(
    (app.Configuration["customers"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
    StringComparer.OrdinalIgnoreCase);
var dataFolder = Directory.CreateDirectory(app.Configuration["data"] ?? "stub-data").FullName;
var updatesFolder = Directory.CreateDirectory(app.Configuration["updates"] ?? "stub-updates").FullName;
var codes = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var ticketCount = Directory.GetDirectories(dataFolder).Length;
Console.WriteLine($"Registered customers: {string.Join(", ", customers)}");
Console.WriteLine($"Tickets are written under {dataFolder}");
Console.WriteLine($"Update files are served from {updatesFolder}");

IResult UnknownCustomer() => Results.Json(new { Message = "Musteri kaydiniz bulunamadi." }, statusCode: StatusCodes.Status403Forbidden);

app.MapPost("/api/auth/email-otp/send", async (HttpRequest request) =>
{
    var email = (await request.ReadFormAsync())["email"].ToString().Trim();
    if (!customers.Contains(email))
    {
        return UnknownCustomer();
    }

    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    codes[email] = code;
    Console.WriteLine($"OTP for {email}: {code}");
    return Results.Json(new { Sent = true });
});

app.MapPost("/api/auth/email-otp/verify", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var email = form["email"].ToString().Trim();
    if (!customers.Contains(email))
    {
        return UnknownCustomer();
    }

    var authenticated = codes.TryGetValue(email, out var code) && code == form["otp"].ToString() && codes.TryRemove(email, out _);
    return Results.Json(new { Authenticated = authenticated, Email = email });
});

app.MapPost("/api/tickets", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var email = form["email"].ToString().Trim();
    if (!customers.Contains(email))
    {
        return UnknownCustomer();
    }

    var ticketNumber = $"VLZ-{Interlocked.Increment(ref ticketCount):D6}";
    var folder = Directory.CreateDirectory(Path.Combine(dataFolder, ticketNumber)).FullName;
    var attachments = new List<string>();
    foreach (var file in form.Files)
    {
        var name = Path.GetFileName(file.FileName);
        await using var target = File.Create(Path.Combine(folder, name));
        await file.CopyToAsync(target);
        attachments.Add(name);
    }

    var ticket = new { TicketNumber = ticketNumber, Email = email, Subject = form["subject"].ToString(), Attachments = attachments, CreatedAt = DateTimeOffset.Now };
    await File.WriteAllTextAsync(Path.Combine(folder, "ticket.json"), JsonSerializer.Serialize(ticket, new JsonSerializerOptions { WriteIndented = true }));
    await File.WriteAllTextAsync(Path.Combine(folder, "description.html"), form["descriptionHtml"].ToString());
    Console.WriteLine($"Ticket {ticketNumber} from {email}: {ticket.Subject} ({attachments.Count} attachments)");
    return Results.Json(new { Ticket = new { TicketNumber = ticketNumber } });
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(updatesFolder),
    RequestPath = "/static/downloads/win-ticket"
});

app.Run();
