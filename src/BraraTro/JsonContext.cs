using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraraTro;

/// <summary>
/// Source-generated JSON context covering everything the agent serializes or reads from the API.
/// </summary>
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(OtpSendResponse))]
[JsonSerializable(typeof(OtpVerifyResponse))]
[JsonSerializable(typeof(TicketCreateResponse))]
[JsonSerializable(typeof(ApiErrorEnvelope))]
[JsonSerializable(typeof(MachineSnapshot))]
internal partial class JsonContext : JsonSerializerContext
{
}
