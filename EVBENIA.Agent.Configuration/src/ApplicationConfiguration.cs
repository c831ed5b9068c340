namespace EVBENIA.Agent.Configuration;

using System.Windows.Forms;

/// <summary>
/// What the newer Windows Forms template generates, for net48: visual styles and GDI+ text
/// rendering off by default.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
