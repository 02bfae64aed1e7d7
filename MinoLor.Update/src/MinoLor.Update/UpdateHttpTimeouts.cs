namespace MinoLor.Update;

/// <summary>HTTP timeouts for update traffic: connect, idle gap, whole manifest GET and whole archive GET.</summary>
internal sealed record UpdateHttpTimeouts(TimeSpan Connect, TimeSpan Idle, TimeSpan ManifestTotal, TimeSpan ArchiveTotal)
{
    /// <summary>
    /// Archive GET may run 30 minutes, fifteen times the 2-minute manifest limit.
    /// </summary>
    public static readonly UpdateHttpTimeouts Default = new(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(60),
        TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(30));
}
