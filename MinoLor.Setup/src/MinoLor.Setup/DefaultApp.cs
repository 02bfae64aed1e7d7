using System.Diagnostics;

namespace MinoLor.Setup;

/// <summary>Windows' default-apps page for MinoLor; the user chooses there, the setup never takes the default itself.</summary>
internal static class DefaultApp
{
    public static void OpenSettings()
    {
        using var _ = Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppMachine=" + SetupEnvironment.AppName)
        {
            UseShellExecute = true,
        });
    }
}
