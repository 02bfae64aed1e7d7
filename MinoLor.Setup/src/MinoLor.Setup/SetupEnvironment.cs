/*
 * Collects the registry roots, folders and trusted-identity lists that one setup run works with,
 * built either for the real machine or for a test sandbox. CreateReal pairs the 64-bit HKLM view
 * as Root with HKCU as RecoveryRoot and starts from the default folder. CreateSandbox points both
 * roots at one HKCU subkey and every folder under baseDir, and DestroySandbox removes that subkey
 * later. Both factories then replace InstallDir with any InstallLocation already recorded in the
 * uninstall entry. The derived paths are recomputed from InstallDir on each read.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using MinoLor.Update;
using Microsoft.Win32;

namespace MinoLor.Setup;

internal sealed class SetupEnvironment
{
    public const string AppExeName = "MinoLor.exe";
    public const string SetupExeName = "MinoLor.Setup.exe";
    public const string ProgId = "MinoLor.Document";
    public const string AppName = "MinoLor";
    public const string Publisher = "QuasaVex";
    public const string VendorFolder = "Quasavex";
    public const string SandboxRegistryParent = @"Software\MinoLor.TestSandbox";
    private ISetupRegistryKey? _sandboxHive;
    /// <summary>
    /// When set, both root openers return its result for the requested hive instead of opening the
    /// real registry.
    /// </summary>
    internal static Func<RegistryHive, ISetupRegistryKey>? RegistryHiveForTests;

    public required ISetupRegistryKey Root { get; init; }

    public required ISetupRegistryKey RecoveryRoot { get; init; }
    /// <summary>
    /// Unlike the other paths, this one is settable, so the factories can swap in a recorded
    /// install location after construction.
    /// </summary>
    public required string InstallDir { get; set; }
    public required string ProgramsDir { get; init; }
    public required string SettingsDir { get; init; }
    public required string SetupExePath { get; init; }
    public bool IsSandbox { get; init; }
    public string? SandboxRegistryPath { get; init; }

    public string? AncestorCheckStop { get; init; }

    public IReadOnlyList<SecurityIdentifier> TrustedWriters { get; init; } = MachineDir.AdminWriters;

    public IReadOnlyList<SecurityIdentifier> MachineGrantees { get; init; } = MachineDir.AdminWriters;

    public string AppExePath => Path.Combine(InstallDir, AppExeName);
    public string SetupCopyPath => Path.Combine(InstallDir, SetupExeName);
    public string ShortcutPath => Path.Combine(ProgramsDir, AppName + ".lnk");
    public string UpdatesDir => Path.Combine(SettingsDir, "updates");
    public string MachineUpdatesDir => UpdateLocations.MachineRoot(InstallDir);

    /// <summary>Installed version backup; outside the installation directory so a failed update can go back to the previous app.</summary>
    public string PreviousDir => Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstallDir)) + ".previous";

    /// <summary>
    /// The trailing separator is trimmed so the suffix attaches to the folder name:
    /// C:\Apps\MinoLor\ gives C:\Apps\MinoLor.shell, a sibling of the install folder, just as
    /// PreviousDir gives C:\Apps\MinoLor.previous.
    /// </summary>
    public string ShellDir => Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstallDir)) + ".shell";

    public static string DefaultInstallDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), VendorFolder, AppName);

    public static ISetupRegistryKey OpenMachineRoot() => RegistryHiveForTests?.Invoke(RegistryHive.LocalMachine)
        ?? new WindowsSetupRegistryKey(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), ownsKey: true);

    internal static ISetupRegistryKey OpenUserRoot() => RegistryHiveForTests?.Invoke(RegistryHive.CurrentUser)
        ?? new WindowsSetupRegistryKey(Registry.CurrentUser, ownsKey: false);

    public static SetupEnvironment CreateReal(bool? elevated = null)
    {
        // An explicit elevated value skips detection; when elevated, the current user's SID is
        // added to both identity lists, and otherwise only the admin writers are used.
        var elevatedNow = elevated ?? Elevation.IsElevated();
        var env = new SetupEnvironment
        {
            Root = OpenMachineRoot(),
            RecoveryRoot = OpenUserRoot(),
            InstallDir = DefaultInstallDir,
            ProgramsDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            SettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName),
            SetupExePath = Environment.ProcessPath ?? "",
            MachineGrantees = elevatedNow
                ? [.. MachineDir.AdminWriters, WindowsIdentity.GetCurrent().User!]
                : MachineDir.AdminWriters,
            TrustedWriters = elevatedNow
                ? [.. MachineDir.AdminWriters, WindowsIdentity.GetCurrent().User!]
                : MachineDir.AdminWriters
        };
        var arpLocation = Registrar.ReadInstallLocation(env.Root);
        // A blank or whitespace location is ignored, and the default folder stays.
        if (!string.IsNullOrWhiteSpace(arpLocation)) env.InstallDir = arpLocation;
        return env;
    }

    // Disk and registry get the same namespace by ID, so stale HKCU state does not leak into the next dry run.
    public static SetupEnvironment CreateSandbox(string baseDir, string? id = null, string? setupExePath = null)
    {
        baseDir = Path.GetFullPath(baseDir);
        // The default ID is the hex SHA-1 of the lowercased full path, so the same folder written
        // in any letter case reuses the same registry subkey.
        id ??= Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(baseDir.ToLowerInvariant())));
        var registryPath = $@"{SandboxRegistryParent}\{id}";
        var rootHive = OpenUserRoot();
        var root = rootHive.CreateSubKey(registryPath);
        root.CreateSubKey(@"Software").Dispose();
        var env = new SetupEnvironment
        {
            Root = root,
            RecoveryRoot = root,
            InstallDir = Path.Combine(baseDir, "install"),
            ProgramsDir = Path.Combine(baseDir, "programs"),
            SettingsDir = Path.Combine(baseDir, "settings"),
            SetupExePath = setupExePath ?? Environment.ProcessPath ?? "",
            IsSandbox = true,
            SandboxRegistryPath = registryPath,
            _sandboxHive = rootHive,
            TrustedWriters = [.. MachineDir.AdminWriters, WindowsIdentity.GetCurrent().User!],
            MachineGrantees = [.. MachineDir.AdminWriters, WindowsIdentity.GetCurrent().User!],
            AncestorCheckStop = baseDir
        };
        Directory.CreateDirectory(env.ProgramsDir);
        var arpLocation = Registrar.ReadInstallLocation(root);
        if (!string.IsNullOrWhiteSpace(arpLocation)) env.InstallDir = arpLocation;
        return env;
    }

    public void DestroySandbox()
    {
        // Does nothing for a real environment or on a second call, since _sandboxHive is cleared
        // at the end.
        if (SandboxRegistryPath is null || _sandboxHive is null) return;
        Root.Dispose();
        _sandboxHive.DeleteSubKeyTree(SandboxRegistryPath, throwOnMissingSubKey: false);
        try
        {
            // Any exception from removing the shared parent is ignored, so the hive is still
            // disposed.
            _sandboxHive.DeleteSubKey(SandboxRegistryParent, throwOnMissingSubKey: false);
        }
        catch
        {
        }
        _sandboxHive.Dispose();
        _sandboxHive = null;
    }
}
