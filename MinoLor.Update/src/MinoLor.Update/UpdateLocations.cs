namespace MinoLor.Update;

/// <summary>
/// Update area fixed locations - the same between the updater, the agent, and the installer.
/// <para>
/// Which base: an admin-level saves with the app, in a <c>&lt;install&gt;.update</c> folder
/// BESIDE it. Under a protected parent (Program Files) the admin updater can't write anything -
/// writing the ready there at check time is the reason it failed; and going through a launcher
/// or shortcut takes a different base from the same account's autostart -&gt; overlapping download
/// and swap. The install base is identical regardless of who runs. A
/// user-scope install keeps the old path (<c>LocalAppData/MinoLor/updates</c>).
/// </para>
/// </summary>
public sealed class UpdateLocations
{
    /// <summary>Updater's move folder. Version folders look like <c>&lt;ver&gt;.staging-*</c> - can't be confused.</summary>
    public const string UpdaterPrefix = "updater";

    /// <summary>
    /// The root is resolved to an absolute path once, here. Every derived path hangs off it, so a
    /// later change of the current directory does not move the area.
    /// </summary>
    public UpdateLocations(string root) => Root = Path.GetFullPath(root);

    /// <summary>User scope (<c>LocalAppData/MinoLor/updates</c>).</summary>
    public static UpdateLocations Default => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MinoLor", "updates"));

    /// <summary>Admin base: <c>&lt;install dir&gt;.update</c> beside the app folder - same spot every launch.</summary>
    public static UpdateLocations ForInstall(string installDir) => new(MachineRoot(installDir));

    /// <summary>The admin <c>.update</c> folder beside the install - single source; <c>MinoLor.Uninstall</c> must produce the same.</summary>
    public static string MachineRoot(string installDir) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir)) + ".update";

    /// <summary>Update area's root folder.</summary>
    public string Root { get; }

    /// <summary>Where the downloaded archive is kept - only after hash verify, under its complete name.</summary>
    public string DownloadDir => Path.Combine(Root, "download");

    /// <summary>Path for the complete archive.</summary>
    public string Download(string archive) => Path.Combine(DownloadDir, archive);

    /// <summary>Working folder while unpacking: <c>&lt;ver&gt;.staging-&lt;tag&gt;</c> - one tag per run (the PID)
    /// for same-named processes, and dead ones' work is swept sequence-blind.</summary>
    public string Staging(string version, string tag) => Path.Combine(Root, version + ".staging-" + tag);

    /// <summary>Ready release folder = version name itself; <c>ready.json</c> points to it.</summary>
    public string Ready(string version) => Path.Combine(Root, version);

    /// <summary>Where the apply moves under this name.</summary>
    public string UpdaterDir => Path.Combine(Root, UpdaterPrefix);

    /// <summary>The updater's private per-run copy for Windows plus sweeping tag.</summary>
    public string UpdaterRun(string tag) => Path.Combine(Root, UpdaterPrefix + "-" + tag);

    /// <summary>Is this root child name the updater's (<c>updater</c> or its private <c>updater-&lt;tag&gt;</c>)?</summary>
    public static bool IsUpdaterFolder(string name) =>
        name.Equals(UpdaterPrefix, StringComparison.OrdinalIgnoreCase)
        || name.StartsWith(UpdaterPrefix + "-", StringComparison.OrdinalIgnoreCase);

    /// <summary>State file: the ready release entry.</summary>
    public string ReadyFile => Path.Combine(Root, "ready.json");

    /// <summary>State file: versions that failed.</summary>
    public string FailedFile => Path.Combine(Root, "failed.json");

    /// <summary>State file: check state.</summary>
    public string CheckFile => Path.Combine(Root, "check.json");

    /// <summary>State file: pending (the updater's).</summary>
    public string PendingFile => Path.Combine(Root, "pending.json");

    /// <summary>State file: apply result (the updater's).</summary>
    public string StatusFile => Path.Combine(Root, "status.json");

    /// <summary>State file: app start form (app to the updater).</summary>
    public string HealthFile => Path.Combine(Root, "health.json");

    /// <summary>File naming the operation to the updater.</summary>
    public string RequestFile => Path.Combine(Root, "request.json");

    /// <summary>Area lock file.</summary>
    public string LockFile => Path.Combine(Root, "update.lock");

    /// <summary>Creates the area and refuses if the entry itself is a reparse point.</summary>
    internal void EnsureRoot()
    {
        // Directory.CreateDirectory also creates missing parents and does nothing if the folder
        // already exists, so calling this again is harmless.
        Directory.CreateDirectory(Root);
        // This runs after creation, so a link or junction already sitting at the root is caught as
        // well as a new folder. Refusing it keeps the state files, downloads and staging folders
        // from being written through the link into some other location. Only the root entry is
        // checked here, not its parents or children.
        if (FolderOps.IsReparsePoint(Root))
            throw new UpdateException(UpdateError.ReparsePoint, Root);
    }
}
