using System.Windows.Forms;

/// <summary>
/// Initializes Windows Forms application defaults.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Sets application-wide Windows Forms defaults including visual styles and
    /// text rendering.
    /// </summary>
    public static void Initialize()
    {
        // Visual styles must be enabled before any window is created; forms built earlier keep the
        // classic look.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
