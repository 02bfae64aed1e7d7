using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using MinoLor.Update;

namespace MinoLor.Setup;

/// <summary>
/// The hand-off between the standard user's uninstall and the elevated stage 2 that runs from
/// <c>&lt;install&gt;.update\uninstall-&lt;id&gt;</c>: stage 1 writes stage 2's pid there, stage 2 its result code.
/// </summary>
internal static partial class UninstallHandoff
{
    private const string PidFile = "pid";
    private const string ResultFile = "result";
    private static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The first 16 lowercase hex characters of an "N" Guid, which is exactly what IdPattern
    /// accepts.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..16];

    public static bool IsValidId(string id) => IdPattern().IsMatch(id);

    public static string Folder(string installDir, string id) =>
        Path.Combine(UpdateLocations.MachineRoot(installDir), Updater.UninstallCopyPrefix + id);

    public static void WritePid(string folder, int pid) =>
        File.WriteAllText(Path.Combine(folder, PidFile), pid.ToString(CultureInfo.InvariantCulture));

    /// <summary>Stage 2 writes its result into its own <c>uninstall-&lt;id&gt;</c> folder, the one it runs from.</summary>
    public static void WriteResult(string exePath, string id, int code)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(exePath));
        // Stage 2 writes only when it runs from the folder named for its own id. Otherwise no
        // result appears, and Wait reports the hand-off as not completed.
        if (folder is null || !Path.GetFileName(folder).Equals(Updater.UninstallCopyPrefix + id, StringComparison.OrdinalIgnoreCase))
            return;
        // A failed write is swallowed. Stage 1 then finds no result and treats stage 2 as not
        // completed.
        try { AtomicFile.WriteAllBytes(Path.Combine(folder, ResultFile), System.Text.Encoding.ASCII.GetBytes(code.ToString(CultureInfo.InvariantCulture))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Waits for stage 2 and returns its result code. Nothing handed off counts as completed (null);
    /// a stage 2 that left no result is not completed.</summary>
    public static int? Wait(string folder, out bool completed)
    {
        // A missing folder means nothing was handed off: completed stays true and the code is
        // null.
        completed = true;
        if (!Directory.Exists(folder)) return null;
        // A missing or unparsable pid skips the wait and goes straight to the result file.
        if (int.TryParse(Read(Path.Combine(folder, PidFile)), out var pid))
        {
            try
            {
                using var stage2 = Process.GetProcessById(pid);
                // Waits at most 30 minutes. If stage 2 is still running after that, the result is
                // read anyway and is usually missing.
                stage2.WaitForExit(MaxWait);
            }
            catch (ArgumentException) { } // already gone
        }
        // Any text that does not parse as an integer counts the same as a missing result.
        completed = int.TryParse(Read(Path.Combine(folder, ResultFile)), out var code);
        return completed ? code : null;
    }

    private static string? Read(string file)
    {
        try { return File.ReadAllText(file).Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    [GeneratedRegex("^[0-9a-f]{16}$")]
    private static partial Regex IdPattern();
}
