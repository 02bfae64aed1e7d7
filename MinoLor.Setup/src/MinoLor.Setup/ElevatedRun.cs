namespace MinoLor.Setup;

/// <summary>How the elevated setup process started, and its exit code.</summary>
internal sealed record ElevatedRun(ElevatedStart Start, int ExitCode);
