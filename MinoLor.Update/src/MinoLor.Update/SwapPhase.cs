namespace MinoLor.Update;

/// <summary>The phase of a folder swap that the updater journals in <c>pending.json</c>.</summary>
public enum SwapPhase
{
    /// <summary>
    /// Members take the values 0 to 6 in their declared order.
    /// </summary>
    Verify,
    RunOnceRegistered,
    MovingOld,
    MovingNew,
    Checking,
    Committing,
    RollingBack,
}
