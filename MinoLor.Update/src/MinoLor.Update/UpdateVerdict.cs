namespace MinoLor.Update;

/// <summary>What <see cref="UpdateDecision.Evaluate"/> decided about the offered release.</summary>
public enum UpdateVerdict
{
    /// <summary>
    /// Download is the only verdict that goes ahead; the others say why not.
    /// </summary>
    Download,
    NoArchitecture,
    NotNewer,
    SameVersion,
    FailedBefore,
    AlreadyReady,
    HashFailuresExceeded,
    NotEnoughDisk,
}
