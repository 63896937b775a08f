using System.Net.Mail;

namespace BraraTro;

internal static class Validators
{
    public static bool IsValidEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return false;
        }

        try
        {
            var address = new MailAddress(email);
            return address.Address == email.Trim();
        }
        catch
        {
            return false;
        }
    }
}
