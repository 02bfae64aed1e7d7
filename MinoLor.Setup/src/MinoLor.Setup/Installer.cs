using System.IO.Compression;
using System.Diagnostics;
using MinoLor.Update;

namespace MinoLor.Setup;

/// <summary>Install, upgrade, repair and uninstall logic.</summary>
static class Installer
{
    public const string ManifestName = "install-manifest.txt";

    public static void Install(
        SetupEnvironment env,
        Func<Stream> openPayload,
        Action<int, string>? progress = null,
        Func<bool>? askForceClose = null)
    {
        var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(env.InstallDir));
        env.InstallDir = dir;
        ValidateInstallDir(dir);
        var replacing = CheckInstallLocation(env, dir);
        progress?.Invoke(0, "실행 중인 MinoLor 확인");
        EnsureNotRunning(dir, askForceClose);
        Updater.ClearForInstall(env);
        MachineDir.CreateAncestors(dir, env.MachineGrantees);
        if (!MachineDir.AncestorsTrusted(
                dir, env.TrustedWriters, env.MachineGrantees, out var ancestorWhy,
                env.AncestorCheckStop))
        {
            throw new SetupException(SetupExit.UnsafeInstallDir,
                $"설치 중 상위 폴더를 관리자가 아닌 사용자가 바꿀 수 있게 되었습니다: {dir} ({ancestorWhy}).");
        }
        var tag = Guid.NewGuid().ToString("N")[..8];
        var staging = dir + ".new-" + tag;
        var old = dir + ".old-" + tag;
        long total;
        string version;

        try
        {
            var staged = new DirectoryInfo(staging);
            staged.Create(MachineDir.Security(env.MachineGrantees, inherit: true));
            if (FolderOps.IsReparsePoint(staging)
                || !MachineDir.IsTrusted(staging, env.TrustedWriters, out var why))
            {
                throw new SetupException(SetupExit.UnsafeInstallDir,
                    "설치 준비 폴더가 관리자 전용이 아닙니다: " + staging);
            }
            using var payload = openPayload();
            total = Extract(payload, staging, p =>
                progress?.Invoke(5 + p * 70 / 100, "파일 복사"));

            if (!File.Exists(Path.Combine(staging, "MinoLor.exe")))
                throw new SetupException(SetupExit.PayloadMissing, "MinoLor.exe이(가) 설치 묶음에 없습니다.");

            // Keep a copy of the setup program inside, so "Add/Remove Programs" can uninstall.
            if (File.Exists(env.SetupExePath))
                File.Copy(env.SetupExePath, Path.Combine(staging, "MinoLor.Setup.exe"), true);

            WriteManifest(staging);
            progress?.Invoke(78, "파일 교체");
            SwapDirectories(staging, dir, old);
        }
        catch
        {
            TryDeleteDirectory(staging);
            throw;
        }

        // A carry-over that stopped leaves the old folder: it still holds user files.
        if (!(replacing && Directory.Exists(old)) || CarryOverUserFiles(old, dir))
            TryDeleteDirectory(old);

        progress?.Invoke(85, "Windows에 등록");
        version = ReadVersion(env.AppExePath);
        Registrar.Register(env, version, total / 1024);
        ShellHandlers.Deploy(env, version);

        progress?.Invoke(93, "시작 메뉴 바로 가기");
        Directory.CreateDirectory(env.ProgramsDir);
        Native.CreateShortcut(env.ShortcutPath, env.AppExePath, dir, "MinoLor");

        if (!env.IsSandbox) Native.NotifyAssociationsChanged();
        progress?.Invoke(100, "완료");
    }

    /// <returns>Paths of each user's own files left behind in the install folder.
    /// Non-empty means users had added files inside it; whoever uninstalls
    /// must say so.</returns>
    public static IReadOnlyList<string> Uninstall(
        SetupEnvironment env, Func<bool>? askForceClose = null)
    {
        var dir = Path.GetFullPath(env.InstallDir);
        EnsureNotRunning(dir, askForceClose);

        Registrar.Unregister(env);
        ShellHandlers.Remove(env);
        try
        {
            File.Delete(env.ShortcutPath);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        if (!env.IsSandbox) Native.NotifyAssociationsChanged();

        IReadOnlyList<string> leftOver = [];
        if (Directory.Exists(dir))
        {
            if (!LooksLikeInstallDir(dir))
                throw new SetupException(SetupExit.UnsafeInstallDir,
                    "설치 폴더가 MinoLor 설치로 보이지 않아 삭제하지 않았습니다: " + dir);
            leftOver = DeleteInstalledFiles(dir);
        }

        Updater.CleanupForUninstall(env);

        var parent = Path.GetDirectoryName(dir);
        if (parent != null
            && Path.GetFileName(parent).Equals("Quasavex", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                if (Directory.Exists(parent)
                    && !Directory.EnumerateFileSystemEntries(parent).Any())
                    Directory.Delete(parent);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return leftOver;
    }

    /// <summary>
    /// Removes one user's files. With <paramref name="purge"/>, everything under the
    /// folder goes. Without it, only the updates folder is cleared.
    /// </summary>
    public static void CleanUserFolders(string settingsDir, bool purge)
    {
        if (!purge)
        {
            FolderOps.TryDeleteTree(Path.Combine(settingsDir, "updates"));
            return;
        }
        var attempts = 0;
        while (!FolderOps.TryDeleteTree(settingsDir))
        {
            if (attempts++ >= 20)
                throw new SetupException(SetupExit.Failed,
                    "폴더를 삭제하지 못했습니다: " + settingsDir);
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Removes the ready mark, pending, request and health files and every subfolder
    /// of the updates folder for a freshly installed build.
    /// Skips the folder while a build holds the lock so a running update survives a repair.
    /// </summary>
    public static void ClearUserUpdateState(string updatesDir)
    {
        var loc = new UpdateLocations(updatesDir);
        if (!Directory.Exists(loc.Root) || FolderOps.IsReparsePoint(loc.Root))
            return;
        using var lck = UpdateLock.TryAcquire(loc);
        if (lck is null)
            return;
        foreach (var file in new[] { loc.ReadyFile, loc.PendingFile, loc.RequestFile, loc.HealthFile })
        {
            try { File.Delete(file); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        foreach (var sub in Directory.EnumerateDirectories(loc.Root))
            FolderOps.TryDeleteTree(sub);
    }

    /// <summary>Records every file now in the install folder, the manifest included.</summary>
    internal static void WriteManifest(string installDir)
    {
        var root = Path.GetFullPath(installDir).TrimEnd('\\') + '\\';
        var files = Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetFullPath(f)[root.Length..])
            .Append(ManifestName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase);
        File.WriteAllLines(Path.Combine(installDir, ManifestName), files);
    }

    /// <summary>What this install owns. A manifest recorded at install wins; one
    /// without it (a copy made by hand, or predating the manifest) falls back to
    /// everything <c>*.exe *.dll *.json *.pdb</c> under the folder.</summary>
    internal static HashSet<string> InstalledFiles(string installDir)
    {
        var root = Path.GetFullPath(installDir).TrimEnd('\\') + '\\';
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var manifest = Path.Combine(installDir, ManifestName);
        if (File.Exists(manifest))
        {
            foreach (var line in File.ReadAllLines(manifest))
            {
                var rel = line.Trim();
                if (rel.Length == 0) continue;
                var full = Path.GetFullPath(Path.Combine(installDir, rel));
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    owned.Add(full[root.Length..]);
            }
            return owned;
        }
        foreach (var file in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(file);
            if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".json", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".pdb", StringComparison.OrdinalIgnoreCase))
                owned.Add(Path.GetFullPath(file)[root.Length..]);
        }
        return owned;
    }

    /// <summary>
    /// Deletes what this install owns and stops there. Returns whatever else is
    /// still in the folder — the user's own files.
    /// </summary>
    internal static IReadOnlyList<string> DeleteInstalledFiles(string dir)
    {
        foreach (var rel in InstalledFiles(dir).OrderByDescending(r => r.Length))
        {
            var attempts = 0;
            while (SafeDelete.FileUnder(dir, rel) == SafeDelete.Outcome.Failed)
            {
                if (attempts++ >= 20)
                    throw new SetupException(SetupExit.Failed,
                        "파일을 삭제하지 못했습니다: " + Path.Combine(dir, rel));
                Thread.Sleep(250);
            }
        }
        // Empty folders go too; folders still holding files stay — they're the user's.
        SafeDelete.EmptyFolders(dir, true);
        if (!Directory.Exists(dir))
            return [];
        var left = new List<string>();
        var opts = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
        };
        void Walk(string d)
        {
            foreach (var e in new DirectoryInfo(d).EnumerateFileSystemInfos("*", opts))
            {
                if ((e.Attributes & FileAttributes.ReparsePoint) == 0 && e is DirectoryInfo)
                    Walk(e.FullName);
                else
                    left.Add(e.FullName);
            }
        }
        Walk(dir);
        return left;
    }

    /// <summary>Writes the manifest from the given relative paths; it always lists itself.</summary>
    internal static void WriteManifest(string installDir, IEnumerable<string> relativePaths)
    {
        var files = relativePaths
            .Select(r => r.Replace('/', '\\'))
            .Append(ManifestName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase);
        File.WriteAllLines(Path.Combine(installDir, ManifestName), files);
    }

    /// <summary>Copies the old install's user-made files — everything not in
    /// <see cref="InstalledFiles"/> — into the new folder.
    /// Skips any name the new folder already has.</summary>
    internal static int CopyUserFiles(string oldDir, string newDir)
    {
        var owned = InstalledFiles(oldDir);
        var root = Path.GetFullPath(oldDir).TrimEnd('\\') + '\\';
        var copied = 0;
        foreach (var file in Directory.EnumerateFiles(oldDir, "*", SearchOption.AllDirectories).ToList())
        {
            var rel = Path.GetFullPath(file)[root.Length..];
            if (owned.Contains(rel))
                continue;
            var target = Path.Combine(newDir, rel);
            if (File.Exists(target) || Directory.Exists(target))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
            copied++;
        }
        return copied;
    }

    /// <summary>Moves the old install's user-made files into the new install,
    /// skipping names it already has. Best effort; stops quietly on the first failure.</summary>
    /// <returns>False when it stopped on a failure.</returns>
    internal static bool CarryOverUserFiles(string oldDir, string newDir)
    {
        try
        {
            var owned = InstalledFiles(oldDir);
            var root = Path.GetFullPath(oldDir).TrimEnd('\\') + '\\';
            foreach (var file in Directory.EnumerateFiles(oldDir, "*", SearchOption.AllDirectories).ToList())
            {
                var rel = Path.GetFullPath(file)[root.Length..];
                if (owned.Contains(rel))
                    continue;
                var target = Path.Combine(newDir, rel);
                if (File.Exists(target))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target);
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    public static void ValidateInstallDir(string dir)
    {
        if (!Path.IsPathFullyQualified(dir)
            || Path.GetPathRoot(dir)!.TrimEnd('\\') == dir.TrimEnd('\\'))
        {
            throw new SetupException(SetupExit.UnsafeInstallDir, "설치 경로가 올바르지 않습니다: " + dir);
        }
        if (Directory.Exists(dir) && Directory.EnumerateFileSystemEntries(dir).Any()
            && !LooksLikeInstallDir(dir))
        {
            throw new SetupException(SetupExit.UnsafeInstallDir,
                "선택한 폴더가 비어 있지 않고 MinoLor 설치도 아닙니다. " +
                "새 폴더나 빈 폴더를 선택하세요: " + dir);
        }
    }

    /// <summary>False when nothing exists at the path yet. Throws
    /// <see cref="SetupException"/> (<see cref="SetupExit.UnsafeInstallDir"/>) when it
    /// cannot be claimed as an administrator-owned install folder.</summary>
    internal static bool CheckInstallLocation(SetupEnvironment env, string dir)
    {
        if (!MachineDir.AncestorsTrusted(
                dir, env.TrustedWriters, env.MachineGrantees, out var ancestorWhy,
                env.AncestorCheckStop))
        {
            throw new SetupException(SetupExit.UnsafeInstallDir,
                "관리자가 아닌 사용자가 바꿀 수 있는 폴더 아래에는 모든 사용자용으로 설치할 수 없습니다: " +
                $"{dir} ({ancestorWhy}). " +
                @"관리자 전용 위치(기본: Program Files (x86)\Elmansoft\MinoLor)를 선택하거나 그 폴더를 지운 뒤 다시 설치하세요.");
        }
        if (FolderOps.IsReparsePoint(dir))
        {
            throw new SetupException(SetupExit.UnsafeInstallDir,
                "설치 폴더가 링크(정션·심볼릭 링크)입니다: " + dir + ". " +
                @"관리자 전용 위치(기본: Program Files (x86)\Elmansoft\MinoLor)를 선택하거나 그 폴더를 지운 뒤 다시 설치하세요.");
        }
        if (!Directory.Exists(dir))
            return false;

        // Reject links first and separately: the owner+empty fallback below would
        // otherwise wave a link through an empty folder.
        try
        {
            FolderOps.RejectReparsePoints(dir);
        }
        catch (Exception e) when (e is UpdateException or IOException or UnauthorizedAccessException)
        {
            throw new SetupException(SetupExit.UnsafeInstallDir,
                "설치 폴더 안에 링크(정션·심볼릭 링크)가 있습니다: " + e.Message + ". " +
                @"관리자 전용 위치(기본: Program Files (x86)\Elmansoft\MinoLor)를 선택하거나 그 폴더를 지운 뒤 다시 설치하세요.");
        }
        if (MachineDir.IsTrusted(dir, env.TrustedWriters, out ancestorWhy))
            return true; // a proper ACL, ours

        // A folder owned by a trusted writer is still reusable, but only when empty.
        var owner = new DirectoryInfo(dir).GetAccessControl(
            System.Security.AccessControl.AccessControlSections.Owner)
            .GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
            as System.Security.Principal.SecurityIdentifier;
        if (owner is null || !env.TrustedWriters.Contains(owner)
            || Directory.EnumerateFileSystemEntries(dir).Any())
        {
            throw new SetupException(SetupExit.UnsafeInstallDir,
                "기존 설치 폴더를 관리자가 아닌 사용자가 바꿀 수 있습니다: " + dir + $" ({ancestorWhy}). " +
                @"관리자 전용 위치(기본: Program Files (x86)\Elmansoft\MinoLor)를 선택하거나 그 폴더를 지운 뒤 다시 설치하세요.");
        }
        return false; // empty, trustworthy owner
    }

    public static bool LooksLikeInstallDir(string dir) =>
        File.Exists(Path.Combine(dir, "MinoLor.exe"))
        || File.Exists(Path.Combine(dir, "MinoLor.Setup.exe"));

    /// <summary>Asks MinoLor to close; optionally force-kills what is left.</summary>
    public static void EnsureNotRunning(string dir, Func<bool>? askForceClose)
    {
        var running = FindRunning(dir);
        if (running.Count == 0)
            return;

        foreach (var p in running)
        {
            try { p.CloseMainWindow(); } catch { /* no window, already going */ }
        }
        foreach (var p in running)
        {
            try { p.WaitForExit(8000); } catch { }
        }
        running = running.Where(p =>
        {
            try { return !p.HasExited; } catch { return false; }
        }).ToList();
        if (running.Count == 0)
            return;

        var force = askForceClose?.Invoke() ?? false;
        if (!force)
            throw new SetupException(SetupExit.AppRunning,
                "MinoLor가 실행 중이라 계속할 수 없습니다. 프로그램을 종료한 뒤 다시 시도하세요.");
        foreach (var p in running)
        {
            try
            {
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch { /* gone by itself */ }
        }
    }

    internal static List<Process> FindRunning(string dir)
    {
        var list = new List<Process>();
        var prefix = Path.GetFullPath(dir).TrimEnd('\\') + '\\';
        foreach (var p in Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension("MinoLor.exe")))
        {
            try
            {
                var path = p.MainModule?.FileName;
                if (path is not null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    list.Add(p);
                    continue;
                }
            }
            catch { /* elevated or exited — treat as someone else's */ }
            p.Dispose();
        }
        return list;
    }

    /// <summary>Extracts with zip-slip protection; reports progress per 1% of bytes.</summary>
    internal static long Extract(Stream payload, string destDir, Action<int>? percent)
    {
        using var zip = new ZipArchive(payload, ZipArchiveMode.Read);
        var destFull = Path.GetFullPath(destDir).TrimEnd('\\') + '\\';
        Directory.CreateDirectory(destDir);

        long total = zip.Entries.Sum(e => e.Length), done = 0;
        var last = -1;
        foreach (var entry in zip.Entries)
        {
            var target = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
            if (!target.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                throw new SetupException(SetupExit.Failed, "잘못된 경로가 포함된 설치 묶음: " + entry.FullName);

            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
            done += entry.Length;
            var pct = total == 0 ? 100 : (int)(done * 100 / total);
            if (pct != last)
            {
                last = pct;
                percent?.Invoke(pct);
            }
        }
        return total;
    }

    /// <summary>Moves the staged folder into place, keeping the previous install under
    /// <paramref name="old"/>; puts it back if the move fails.</summary>
    private static void SwapDirectories(string staging, string dir, string old)
    {
        if (!Directory.Exists(dir))
        {
            Directory.Move(staging, dir);
            return;
        }
        Directory.Move(dir, old);
        try { Directory.Move(staging, dir); }
        catch
        {
            try { Directory.Move(old, dir); } catch { /* put it back if we can */ }
            throw;
        }
    }

    private static string ReadVersion(string exe)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            // "0.1.11+abc" — the commit suffix is noise in an Apps & Features row.
            if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                return info.ProductVersion!.Split('+')[0];
        }
        catch { /* unreadable metadata — fall back to the assembly's own version */ }
        return typeof(Installer).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    internal static void TryDeleteDirectory(string dir) => FolderOps.TryDeleteTree(dir);
}
