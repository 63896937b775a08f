/*
 * Two settings: an e-mail address, empty by default, and a sign-in flag.
 */
namespace BraraTro;

internal sealed class AppSettings
{
    public string Email { get; set; } = string.Empty;
    public bool Authenticated { get; set; }
}
