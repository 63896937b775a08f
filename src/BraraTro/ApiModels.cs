namespace BraraTro;

// Answers of the ticket service; JsonContext has no naming policy, so the JSON names are these property names.
internal sealed class OtpSendResponse
{
    public bool Sent { get; set; }
}

internal sealed class OtpVerifyResponse
{
    public bool Authenticated { get; set; }
    public string Email { get; set; } = string.Empty;
}

internal sealed class TicketCreateResponse
{
    /// <summary>
    /// Both Ticket and its TicketNumber may be absent from an answer, so readers must allow for
    /// null.
    /// </summary>
    public CreatedTicket? Ticket { get; set; }

    internal sealed class CreatedTicket
    {
        public string? TicketNumber { get; set; }
    }
}

internal sealed class ApiErrorEnvelope
{
    public string? Message { get; set; }
}
