namespace BraraTro;

/// <summary>
/// The .NET 6+ WinForms template generates this class; on net48 nothing does, so it is written here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, or WinForms throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
