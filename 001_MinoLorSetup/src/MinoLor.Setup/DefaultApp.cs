using System.Diagnostics;

namespace MinoLor.Setup;

/// <summary>Windows' default-apps page for MinoLor; the user chooses there, the setup never takes the default itself.</summary>
internal static class DefaultApp
{
    public static void OpenSettings()
    {
        try
        {
            Open("ms-settings:defaultapps?registeredAppMachine=" + SetupEnvironment.AppName);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Before the Settings app knew registered apps: the Control Panel's Default Programs page.
            Open(Path.Combine(Environment.SystemDirectory, "control.exe"),
                "/name Microsoft.DefaultPrograms /page pageDefaultProgram\\pageAdvancedSettings?pszAppName=" + SetupEnvironment.AppName);
        }
    }

    private static void Open(string target, string arguments = "")
    {
        using var _ = Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true });
    }
}
