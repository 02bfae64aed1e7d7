using System.Runtime.InteropServices;

namespace MinoLor.Update;

/// <summary>Общие для клиента и обнователя утилиты.</summary>
public static class UpdateRuntime
{
    /// <summary>RID процесса; arm64-процесс x64-эмуляцией не пользуется. x86-процесс берёт свой RID, чтобы ставить свой вариант.</summary>
    public static string CurrentRid => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.X64 => "win-x64",
        Architecture.Arm64 => "win-arm64",
        Architecture.X86 => "win-x86",
        _ => "win-x64",
    };
}
