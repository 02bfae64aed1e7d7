/*
 * Writes and removes the app's Windows shell registration under a given root key. This covers a
 * PDF ProgID, an Office ProgID that opens documents converted to PDF, Open With suggestions, an
 * Applications entry, Capabilities with RegisteredApplications, extra right-click verbs and the
 * uninstall entry. Register builds each key on demand through Set and WriteVerb, and Unregister
 * deletes the same paths and lets PruneUp remove parents it left empty. The RunOnce helpers manage
 * one recovery value under RecoveryRoot instead of Root. Every call goes through
 * ISetupRegistryKey, so the same code targets the real hive or a sandbox key.
 */
using Microsoft.Win32;

namespace MinoLor.Setup;

/// <summary>
/// PDF 파일 연결·한글/워드 제안·기본 앱 등록.
/// </summary>
internal static class Registrar
{
    public const string ClassesPath = @"Software\Classes";
    public const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MinoLor";
    public const string CapabilitiesPath = @"Software\MinoLor\Capabilities";
    public const string RegisteredApplicationsPath = @"Software\RegisteredApplications";
    /// <summary>
    /// These verb key names are shared by Register and Unregister, so removal addresses exactly the
    /// subkeys that were written.
    /// </summary>
    private const string VerbOpen = SetupEnvironment.AppName + ".Open";
    private const string VerbMerge = SetupEnvironment.AppName + ".Merge";

    private const string VerbConvert = SetupEnvironment.AppName + ".OpenConverted";

    public static readonly string[] OfficeExtensions = [".hwp", ".hwpx", ".docx"];
    public const string OfficeProgId = SetupEnvironment.AppName + ".OfficeDocument";

    public const string RunOncePath = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    public const string RunOnceValue = "MinoLor.RecoverUpdate";

    /// <summary>
    /// Returns null when the uninstall key, or its InstallLocation, is missing or not a string.
    /// </summary>
    public static string? ReadInstallLocation(ISetupRegistryKey root)
    {
        using var key = root.OpenSubKey(UninstallPath);
        return key?.GetValue("InstallLocation") as string;
    }

    public static void Register(SetupEnvironment env, string version, long estimatedSizeKb)
    {
        var root = env.Root;
        var exe = env.AppExePath;
        // The icon is index 0 of the app executable, and the open command quotes %1 so a file path
        // with spaces arrives as one argument.
        var icon = $"\"{exe}\",0";
        var open = $"\"{exe}\" \"%1\"";

        // ProgID: 문서 열기
        var progId = $@"{ClassesPath}\{SetupEnvironment.ProgId}";
        Set(root, progId, "", "PDF 문서 (MinoLor)");
        Set(root, progId, "FriendlyTypeName", "MinoLor PDF 문서");
        Set(root, progId + @"\DefaultIcon", "", icon);
        Set(root, progId + @"\shell", "", "open");
        Set(root, progId + @"\shell\open", "", "열기");
        Set(root, progId + @"\shell\open\command", "", open);

        // .pdf 에 대한 제안 등록(덮어쓰기 아님) — "현재" 기본을 빼앗지 않는다.
        using (var owp = root.CreateSubKey($@"{ClassesPath}\.pdf\OpenWithProgids", true))
        {
            // Only the value name carries meaning, so the value is written with no data and kind
            // None.
            owp.SetValue(SetupEnvironment.ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }

        // 오피스 문서: PDF로 변환해서 여는 ProgID를 제안으로 등록한다.
        var office = $@"{ClassesPath}\{OfficeProgId}";
        Set(root, office, "", "오피스 문서 (MinoLor에서 PDF로 변환)");
        Set(root, office, "FriendlyTypeName", "MinoLor 오피스 문서 변환");
        Set(root, office + @"\DefaultIcon", "", icon);
        Set(root, office + @"\shell", "", "open");
        Set(root, office + @"\shell\open", "", "MinoLor로 열기(PDF로 변환)");
        Set(root, office + @"\shell\open\command", "", open);
        foreach (var ext in OfficeExtensions)
        {
            using var owp = root.CreateSubKey($@"{ClassesPath}\{ext}\OpenWithProgids", true);
            owp.SetValue(OfficeProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }

        // Applications: 연결 프로그램 목록에 올린다.
        var app = $@"{ClassesPath}\Applications\{SetupEnvironment.AppExeName}";
        Set(root, app, "FriendlyAppName", SetupEnvironment.AppName);
        Set(root, app + @"\DefaultIcon", "", icon);
        // Each supported extension is a value name with empty data.
        Set(root, app + @"\SupportedTypes", ".pdf", "");
        foreach (var ext in OfficeExtensions) Set(root, app + @"\SupportedTypes", ext, "");
        Set(root, app + @"\shell\open\command", "", open);

        // Capabilities + RegisteredApplications(Windows 기본 프로그램 UI)
        Set(root, CapabilitiesPath, "ApplicationName", SetupEnvironment.AppName);
        Set(root, CapabilitiesPath, "ApplicationDescription", "MinoLor - PDF 보기·편집 프로그램");
        Set(root, CapabilitiesPath + @"\FileAssociations", ".pdf", SetupEnvironment.ProgId);
        // RegisteredApplications points at CapabilitiesPath, a path relative to the same root.
        Set(root, RegisteredApplicationsPath, SetupEnvironment.AppName, CapabilitiesPath);

        // SystemFileAssociations — Windows 11 "기타 옵션 표시" 보조 오른쪽 클릭 입구.
        var sfa = $@"{ClassesPath}\SystemFileAssociations\.pdf\shell";
        WriteVerb(root, sfa + @"\" + VerbOpen, "MinoLor로 열기", icon, $"\"{exe}\" \"%1\"");
        WriteVerb(root, sfa + @"\" + VerbMerge, "MinoLor로 병합", icon, $"\"{exe}\" --merge \"%1\"");
        foreach (var ext in OfficeExtensions)
        {
            WriteVerb(root, $@"{ClassesPath}\SystemFileAssociations\{ext}\shell\{VerbConvert}",
                "MinoLor로 열기(PDF로 변환)", icon, $"\"{exe}\" \"%1\"");
        }

        // 프로그램 제거 항목.
        var uninstaller = env.SetupCopyPath;
        Set(root, UninstallPath, "DisplayName", SetupEnvironment.AppName);
        Set(root, UninstallPath, "DisplayVersion", version);
        Set(root, UninstallPath, "Publisher", SetupEnvironment.Publisher);
        Set(root, UninstallPath, "InstallLocation", env.InstallDir);
        Set(root, UninstallPath, "DisplayIcon", exe);
        Set(root, UninstallPath, "UninstallString", $"\"{uninstaller}\" /uninstall");
        Set(root, UninstallPath, "QuietUninstallString", $"\"{uninstaller}\" /uninstall /S");
        // EstimatedSize is a DWORD, so larger sizes are clamped before the cast: 3000000000 KB is
        // written as 2147483647 instead of wrapping to a negative number.
        Set(root, UninstallPath, "EstimatedSize", (int)Math.Min(estimatedSizeKb, int.MaxValue), RegistryValueKind.DWord);
        Set(root, UninstallPath, "NoModify", 1, RegistryValueKind.DWord);
        Set(root, UninstallPath, "NoRepair", 1, RegistryValueKind.DWord);

    }

    /// <summary>설치 기록의 버전과 크기만 갱신한다. 기록이 없으면 아무것도 하지 않는다.</summary>
    public static void UpdateVersion(SetupEnvironment env, string version, long estimatedSizeKb)
    {
        using var key = env.Root.OpenSubKey(UninstallPath, writable: true);
        // With no uninstall key the method returns without creating one, so an update does not
        // produce a partial uninstall entry.
        if (key is null) return;
        key.SetValue("DisplayVersion", version, RegistryValueKind.String);
        key.SetValue("EstimatedSize", (int)Math.Min(estimatedSizeKb, int.MaxValue), RegistryValueKind.DWord);
    }

    /// <summary>복구 명령을 복구 뿌리의 RunOnce에 등록한다.</summary>
    public static void RegisterRecovery(SetupEnvironment env, string command)
    {
        // CreateSubKey supplies RunOnce if needed, and SetValue replaces any earlier command, so
        // at most one recovery command is stored.
        using var key = env.RecoveryRoot.CreateSubKey(RunOncePath);
        key.SetValue(RunOnceValue, command, RegistryValueKind.String);
    }

    public static string? ReadRecovery(SetupEnvironment env)
    {
        using var key = env.RecoveryRoot.OpenSubKey(RunOncePath);
        return key?.GetValue(RunOnceValue) as string;
    }

    public static void UnregisterRecovery(SetupEnvironment env)
    {
        using var key = env.RecoveryRoot.OpenSubKey(RunOncePath, writable: true);
        // A missing RunOnce key or value is not an error.
        key?.DeleteValue(RunOnceValue, throwOnMissingValue: false);
    }

    public static void Unregister(SetupEnvironment env)
    {
        var root = env.Root;
        // Keys owned by the app are deleted as whole trees, but in shared keys such as
        // .pdf\OpenWithProgids only the app's own value is removed, so other programs' entries
        // stay.
        DeleteTree(root, $@"{ClassesPath}\{SetupEnvironment.ProgId}");
        DeleteTree(root, $@"{ClassesPath}\{OfficeProgId}");
        DeleteTree(root, $@"{ClassesPath}\Applications\{SetupEnvironment.AppExeName}");
        PruneUp(root, $@"{ClassesPath}\Applications");

        DeleteValue(root, $@"{ClassesPath}\.pdf\OpenWithProgids", SetupEnvironment.ProgId);
        PruneUp(root, $@"{ClassesPath}\.pdf\OpenWithProgids");

        var sfa = $@"{ClassesPath}\SystemFileAssociations\.pdf\shell";
        DeleteTree(root, sfa + @"\" + VerbOpen);
        DeleteTree(root, sfa + @"\" + VerbMerge);
        PruneUp(root, sfa);

        foreach (var ext in OfficeExtensions)
        {
            DeleteValue(root, $@"{ClassesPath}\{ext}\OpenWithProgids", OfficeProgId);
            PruneUp(root, $@"{ClassesPath}\{ext}\OpenWithProgids");

            var osfa = $@"{ClassesPath}\SystemFileAssociations\{ext}\shell";
            DeleteTree(root, osfa + @"\" + VerbConvert);
            PruneUp(root, osfa);
        }

        // Removes the Capabilities key together with its Software\MinoLor parent.
        DeleteTree(root, $@"Software\{SetupEnvironment.AppName}");
        DeleteValue(root, RegisteredApplicationsPath, SetupEnvironment.AppName);
        PruneUp(root, RegisteredApplicationsPath);

        DeleteTree(root, UninstallPath);
        // Example: this prunes upward from Software\Microsoft\Windows\CurrentVersion\Uninstall,
        // deleting it only if no other entry remains.
        PruneUp(root, UninstallPath[..UninstallPath.LastIndexOf('\\')]); // Uninstall\MinoLor 제거 뒤 Uninstall 비우기
    }

    private static void WriteVerb(ISetupRegistryKey root, string path, string label, string icon, string command)
    {
        Set(root, path, "", label);
        Set(root, path, "Icon", icon);
        Set(root, path, "MultiSelectModel", "Player");
        Set(root, path + @"\command", "", command);
    }

    private static void Set(ISetupRegistryKey root, string path, string name, object value,
        RegistryValueKind kind = RegistryValueKind.String)
    {
        // Each write opens or creates its own key and closes it right after.
        using var k = root.CreateSubKey(path);
        k.SetValue(name, value, kind);
    }

    /// <summary>
    /// A subtree that is already gone is ignored, so Unregister can run twice.
    /// </summary>
    internal static void DeleteTree(ISetupRegistryKey root, string path) => root.DeleteSubKeyTree(path, throwOnMissingSubKey: false);

    internal static void DeleteValue(ISetupRegistryKey root, string path, string name)
    {
        using var k = root.OpenSubKey(path, writable: true);
        k?.DeleteValue(name, throwOnMissingValue: false);
    }

    // root 자체는 절대 지우지 않는다. 비어 있는 키만 위로 올라가며 지운다.
    internal static void PruneUp(ISetupRegistryKey root, string path)
    {
        // The loop stops once the path has no backslash, so a top-level key such as Software is
        // never deleted. Example: for Software\Classes\Applications, an empty Applications is
        // deleted; Software\Classes is checked next and, since it holds other keys, ends the
        // climb. A missing key is skipped upward without deleting anything.
        while (path.Contains('\\'))
        {
            // The handle is closed before DeleteSubKey runs on the same path.
            using (var k = root.OpenSubKey(path))
            {
                if (k is null) { path = Parent(path); continue; }
                if (k.SubKeyCount > 0 || k.ValueCount > 0) return;
            }
            root.DeleteSubKey(path, throwOnMissingSubKey: false);
            path = Parent(path);
        }
    }

    /// <summary>
    /// Returns the text before the last backslash; callers only pass paths that contain one.
    /// </summary>
    private static string Parent(string path) => path[..path.LastIndexOf('\\')];
}
