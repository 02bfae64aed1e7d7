namespace MinoLor.Setup;

/// <summary>
/// The setup process's exit codes. A silent caller reads them to find out what
/// happened, so a code may never silently change meaning.
/// </summary>
internal enum SetupExit
{
    /// <summary>Everything this invocation was asked to do succeeded.</summary>
    Ok = 0,

    /// <summary>The operation did not complete cleanly.</summary>
    Failed = 1,

    /// <summary>The arguments were not understood.</summary>
    BadArguments = 2,

    /// <summary>There is no payload to install from.</summary>
    PayloadMissing = 3,

    /// <summary>The application is running.</summary>
    AppRunning = 4,

    /// <summary>The chosen install directory is not acceptable.</summary>
    UnsafeInstallDir = 5,

    /// <summary>The update could not start because another one is busy.</summary>
    UpdateBusy = 6,

    /// <summary>The update was refused.</summary>
    UpdateRefused = 7,

    /// <summary>The update failed part-way and was rolled back.</summary>
    UpdateRolledBack = 8,

    /// <summary>Administrator rights were not obtained.</summary>
    ElevationRefused = 9,
}

/// <summary>Mirrors the updater's exit codes.</summary>
internal enum UpdaterOutcome
{
    /// <summary>
    /// These values are the updater's own exit codes and differ from SetupExit's: AppRunning is 3
    /// here but 4 there. Translate between the two by meaning, never by number.
    /// </summary>
    Committed = 0,
    NothingToDo = 1,
    Busy = 2,
    AppRunning = 3,
    Refused = 4,
    Aborted = 5,
    RolledBack = 6,
    Failed = 7,
    /// <summary>
    /// RollBack reports this instead of RolledBack when the version is already on the failed list.
    /// </summary>
    VersionDiscarded = 8,
}
