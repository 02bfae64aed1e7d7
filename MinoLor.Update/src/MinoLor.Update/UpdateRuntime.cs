using System.Runtime.InteropServices;

namespace MinoLor.Update;

/// <summary>Utilities shared by the client and the updater.</summary>
public static class UpdateRuntime
{
    /// <summary>The process's RID; an arm64 process does not use x64 emulation. An x86 process takes its own RID to install its own variant.</summary>
    public static string CurrentRid => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => "win-x64",
        Architecture.Arm64 => "win-arm64",
        Architecture.X86 => "win-x86",
        _ => "win-x64",
    };
}
