/*
 * Wraps the ticket service's HTTP endpoints: two form-encoded calls send and check a one-time
 * e-mail code, and a multipart call creates a ticket with its files. All three go through
 * PostAsync, which owns and disposes the request content and reads the body as text. It then
 * either deserializes that body with source-generated type info or throws ApiException carrying
 * the HTTP status. Every instance shares one static HttpClient, and its base address is fixed when
 * the class is first initialized, so the environment variable that overrides it must be set before
 * then.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace BraraTro;

internal sealed class ApiClient
{
    private const string DefaultBaseUrl = "https://ticket.example/";
    /// <summary>
    /// The base ends in exactly one slash, so the relative paths below, which have no leading
    /// slash, are appended to its last segment rather than replacing it; trailing slashes on the
    /// variable's value are trimmed first.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        BaseAddress = new Uri((Environment.GetEnvironmentVariable("VELMEZA_API_URL") ?? DefaultBaseUrl).TrimEnd('/') + "/")
    };

    public Task<OtpSendResponse> SendEmailOtpAsync(string email)
        => PostAsync("api/auth/email-otp/send", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = email
        }), JsonContext.Default.OtpSendResponse);

    public Task<OtpVerifyResponse> VerifyEmailOtpAsync(string email, string otp)
        => PostAsync("api/auth/email-otp/verify", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["email"] = email,
            ["otp"] = otp
        }), JsonContext.Default.OtpVerifyResponse);

    public Task<TicketCreateResponse> CreateTicketAsync(
        string email,
        string subject,
        string descriptionHtml,
        IReadOnlyCollection<string> attachmentPaths)
    {
        var content = new MultipartFormDataContent
        {
            { new StringContent(email), "email" },
            { new StringContent(subject), "subject" },
            { new StringContent(descriptionHtml), "descriptionHtml" }
        };

        foreach (var path in attachmentPaths)
        {
            // Each file is read whole into memory while the request is built, so a missing file
            // throws here before anything is sent; every file goes under the same field name, and
            // only the file name, without its folder, reaches the server.
            content.Add(new ByteArrayContent(File.ReadAllBytes(path)), "attachments", Path.GetFileName(path));
        }

        return PostAsync("api/tickets", content, JsonContext.Default.TicketCreateResponse);
    }

    private static async Task<T> PostAsync<T>(string path, HttpContent content, JsonTypeInfo<T> typeInfo)
    {
        using (content)
        using (var response = await HttpClient.PostAsync(path, content))
        {
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // An error body that isn't JSON, or has no Message or a null one, falls back to
                // the generic text with the numeric status, such as 502.
                throw new ApiException(response.StatusCode, ReadErrorMessage(body) ?? $"Ticket servisi hata döndürdü ({(int)response.StatusCode}).");
            }

            // A body that is the JSON literal null deserializes to null and is turned into an
            // exception rather than returned.
            return JsonSerializer.Deserialize(body, typeInfo)
                ?? throw new ApiException(response.StatusCode, "Ticket servisinden boş yanıt geldi.");
        }
    }

    private static string? ReadErrorMessage(string body)
    {
        try
        {
            return JsonSerializer.Deserialize(body, JsonContext.Default.ApiErrorEnvelope)?.Message;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Keeps the HTTP status beside the message; the tests check it for 403 on an unregistered address.
/// </summary>
internal sealed class ApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
