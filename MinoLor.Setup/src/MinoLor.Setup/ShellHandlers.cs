using System.Runtime.InteropServices;
using MinoLor.Update;

namespace MinoLor.Setup;

/// <summary>
/// The app's shell handler files (<c>MinoLor.Shell*.dll</c>) run inside Explorer, which keeps them loaded. They live
/// in <see cref="SetupEnvironment.ShellDir"/>, one folder a version, outside the install folder, so that a held handler
/// never blocks a swap; what is still in use is deleted at the next restart.
/// </summary>
internal static partial class ShellHandlers
{
    private const string HandlerPattern = "MinoLor.Shell*.dll";
    /// <summary>
    /// With a null replacement, MoveFileEx with this flag deletes the path at the next restart
    /// instead of moving it.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 0x4;

    /// <summary>Copies the installed handler files into the version's folder and retires the other versions.</summary>
    public static void Deploy(SetupEnvironment env, string version)
    {
        var target = Path.Combine(env.ShellDir, version);
        var handlers = Directory.GetFiles(env.InstallDir, HandlerPattern);
        // With no handler files in the install folder nothing is copied and the target never
        // exists, so every version folder below is retired.
        if (handlers.Length > 0)
        {
            new DirectoryInfo(env.ShellDir).Create(MachineDir.Security(env.MachineGrantees, inherit: true));
            Directory.CreateDirectory(target);
            foreach (var file in handlers)
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }
        // A shell folder that is a link is not walked, so retiring versions never deletes through
        // it.
        if (!Directory.Exists(env.ShellDir) || FolderOps.IsReparsePoint(env.ShellDir)) return;
        foreach (var old in Directory.EnumerateDirectories(env.ShellDir))
            if (!string.Equals(Path.GetFullPath(old), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)
                && !FolderOps.TryDeleteTree(old))
                DeleteAtRestart(old);
    }

    /// <summary>Removes every handler folder; what Explorer still holds goes at the next restart.</summary>
    public static void Remove(SetupEnvironment env)
    {
        if (!FolderOps.TryDeleteTree(env.ShellDir)) DeleteAtRestart(env.ShellDir);
    }

    /// <summary>Schedules what is left of <paramref name="dir"/> for deletion at the next restart, files before their
    /// folders; a link is scheduled as itself.</summary>
    public static void DeleteAtRestart(string? dir)
    {
        // A null or already removed folder is a no-op.
        if (dir is null || !Directory.Exists(dir)) return;
        // A link is not entered, so nothing behind it is touched. Only the link itself is
        // scheduled below.
        if (!FolderOps.IsReparsePoint(dir))
        {
            foreach (var file in Directory.EnumerateFiles(dir))
                if (!FolderOps.TryDeleteTree(file)) MoveFileEx(file, null, MoveFileDelayUntilReboot);
            foreach (var sub in Directory.EnumerateDirectories(dir))
                DeleteAtRestart(sub);
        }
        // Contents are scheduled before the folder because a folder is only deleted at restart
        // once it is empty.
        if (!FolderOps.TryDeleteTree(dir)) MoveFileEx(dir, null, MoveFileDelayUntilReboot);
    }

    [LibraryImport("kernel32.dll", EntryPoint = "MoveFileExW", StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool MoveFileEx(string existing, string? replacement, int flags);
}
