namespace MinoLor.Setup;

/// <summary>
/// How an attempt to start the elevated setup process ended.
/// </summary>
internal enum ElevatedStart
{
    Exited,
    Declined,
    Failed,
}
