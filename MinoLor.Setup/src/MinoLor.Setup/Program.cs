/*
 * Decides, from the parsed options and whether the process is elevated, whether to install,
 * uninstall, apply or recover an update, or open the default-app settings, and returns a SetupExit
 * value as the process exit code. A non-elevated run asks for any uninstall confirmation itself
 * and then hands the real work to an elevated copy through Elevation.RelaunchIfNeeded. Where the
 * running executable sits inside a folder that the work will delete or replace, the code first
 * copies itself elsewhere and relaunches that copy, passing on the parent process id, confirmation
 * and purge flags, and a hand-off id. The static delegates and the AsyncLocal path override can be
 * replaced, so process start, elevation, temp-folder lookup and the installed-Setup path can be
 * swapped out without changing the flow.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.Windows.Forms;
using MinoLor.Update;

namespace MinoLor.Setup;

static class Program
{
    // 사용자 임시 폴더 아래에 제거용 복사본을 둘 전용 폴더 이름의 앞부분
    internal const string UserTempPrefix = "MinoLor.Uninstall-";

    /// <summary>
    /// Argument errors become BadArguments before any work is done; every other failure is turned
    /// into an exit code by Report, so Main returns a code instead of letting an exception escape.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        Options o;
        try
        {
            o = Options.Parse(args);
            o.CheckTestOptions(Elevation.IsElevated());
        }
        catch (ArgumentException e)
        {
            // Options failed to parse, so Report cannot consult o; the raw arguments are scanned
            // instead, case-insensitively, and the dialog is shown only when none of the silent or
            // update switches is present.
            if (!args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                              a.Equals("/apply-update", StringComparison.OrdinalIgnoreCase) ||
                              a.Equals("/recover-update", StringComparison.OrdinalIgnoreCase)))
                SetupForm.Error(e.Message);
            return (int)SetupExit.BadArguments;
        }

        var elevated = Elevation.IsElevated();

        // The update modes never take the standard-user path, even when Decide would ask for a
        // relaunch.
        if (!o.ApplyUpdate && !o.RecoverUpdate && Elevation.Decide(o, elevated) == Elevation.Need.Relaunch)
            return RunAsStandardUser(o, args, elevated);

        // A non-null result means another process was started and its outcome is this process's
        // exit code; null means this process should do the work itself.
        var handoff = Elevation.RelaunchIfNeeded(o, args, elevated, ElevatedStarter, Environment.ProcessPath ?? "");
        if (handoff is not null) return handoff.Value;

        try
        {
            // Opening the default-app settings ends the run without installing or uninstalling
            // anything.
            if (o.SetDefault)
            {
                DefaultApp.OpenSettings();
                return (int)SetupExit.Ok;
            }

            if (o.ApplyUpdate || o.RecoverUpdate) return RunUpdater(o, args);
            return o.Uninstall ? RunUninstall(o) : RunInstall(o);
        }
        catch (SetupException e)
        {
            return Report(o, e.Code, SetupError.Describe(e));
        }
        catch (Exception e)
        {
            return Report(o, SetupExit.Failed, SetupError.Describe(e));
        }
    }

    /// <summary>
    /// 관리자 권한 없이 실행된 인스톨러의 처리 — 제거 확인은 여기서 묻고(취소하면 파일을 하나도 건드리지 않고 끝난다),
    /// 실제 작업은 관리자 단계로 넘긴다.
    /// </summary>
    internal static int RunAsStandardUser(Options o, string[] args, bool elevated,
        string settingsDir = null!)
    {
        // The null! default lets callers omit the folder; the ??= then falls back to the per-user
        // LocalApplicationData folder.
        settingsDir ??= Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MinoLor");

        // 이미 물었는지를 Confirmed 꼬리표로 관리자 단계까지 넘긴다
        var purge = o.Purge;
        var confirmed = o.Confirmed;
        // The dialog appears only once per chain of processes, because later stages receive the
        // confirmed flag. A silent run never asks and keeps the /PURGE choice from the command
        // line.
        if (o.Uninstall && !o.Silent && !o.Confirmed)
        {
            var (go, alsoData) = SetupForm.ConfirmUninstall(settingsDir, offerPurge: true);
            if (!go)
                return (int)SetupExit.Ok; // 사용자가 취소했다 — 아무 일도 하지 않는다
            purge = alsoData;
            confirmed = true;
        }

        if (o.Uninstall)
        {
            // 설치된 Setup에서 직접 실행됐으면 사용자 임시 폴더의 복사본으로 제거를 이어 간다
            var from = ExePath;
            try
            {
                // All three checks must hold before handing off to a temp copy: no --uninstaller
                // was given, an install-manifest.txt sits beside the executable, and the
                // executable is the installed Setup. The temp copy receives --uninstaller, so it
                // skips this branch.
                if (o.Uninstaller is null &&
                    File.Exists(Path.Combine(Path.GetDirectoryName(from) ?? "", "install-manifest.txt")) &&
                    IsInstalledSetup(from))
                    return ContinueFromUserTemp(o, args, from, confirmed, purge);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or
                System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                if (!o.Silent) SetupForm.Error($"제거를 시작하지 못했습니다: {e.Message}");
                return (int)SetupExit.Failed;
            }

            try
            {
                // When a temp copy is running, o.Uninstaller names the installed Setup, and that
                // Setup becomes the elevated target instead of the copy.
                return UninstallAsStandardUser(o, args, elevated, settingsDir,
                    o.Uninstaller ?? from, confirmed, purge);
            }
            finally
            {
                // 받은 제거 프로그램 경로가 정말 전용 임시 폴더 아래일 때만 일을 끝낸 뒤 정리한다
                ScheduleUserTempCleanup(from);
            }
        }

        // GetValueOrDefault turns a null result (no relaunch was needed) into 0. Only that value,
        // or a successful elevated run, reaches the clean-up of per-user update state.
        var code = Elevation.RelaunchIfNeeded(o, args, elevated, ElevatedStarter, ExePath).GetValueOrDefault();
        if (code != (int)SetupExit.Ok) return code;

        // 관리자 단계가 실패하지 않았을 때만 해당 사용자의 업데이트 상태를 비운다
        try
        {
            // Failures here are reported but do not change the already successful exit code.
            Installer.ClearUserUpdateState(Path.Combine(settingsDir, "updates"));
            NoteOldPerUserInstall();
        }
        catch (Exception e) when (e is SetupException or IOException or UnauthorizedAccessException)
        {
            if (!o.Silent) SetupForm.Error(e.Message);
        }

        return code;
    }

    /// <summary>
    /// 관리자 단계의 제거를 시작하고 결과를 기다린 뒤 사용자 설정 폴더를 정리한다
    /// </summary>
    private static int UninstallAsStandardUser(Options o, string[] args, bool elevated,
        string settingsDir, string target, bool confirmed, bool purge)
    {
        // The --uninstaller path comes from the command line, so it is accepted only when it
        // resolves to the installed Setup path.
        if (o.Uninstaller is not null && !IsInstalledSetup(o.Uninstaller))
            return Report(o, SetupExit.BadArguments, "--uninstaller는 설치된 MinoLor의 Setup만 가리킬 수 있습니다.");

        var id = UninstallHandoff.NewId();
        // A fresh id names the hand-off folder through which the elevated stage reports its
        // result.
        var argv = new List<string> { "--uninstall-id=" + id };
        if (confirmed) argv.Add("--confirmed");
        // Any existing --confirmed, --uninstaller= and --uninstall-id= arguments are removed so
        // the values added above are the only ones. /PURGE is not forwarded here because the user
        // folders are cleaned in this process.
        argv.AddRange(args.Where(a => !a.Equals("--confirmed", StringComparison.OrdinalIgnoreCase) &&
                                      !a.StartsWith("--uninstaller=", StringComparison.OrdinalIgnoreCase) &&
                                      !a.StartsWith("--uninstall-id=", StringComparison.OrdinalIgnoreCase)));

        var code = Elevation.RelaunchIfNeeded(o, argv.ToArray(), elevated, ElevatedStarter, target).GetValueOrDefault();
        if (code != (int)SetupExit.Ok) return code;

        // The hand-off folder is located next to the target executable, so both stages use the
        // same directory and id.
        var dir = Path.GetDirectoryName(Path.GetFullPath(target));
        if (dir is not null)
        {
            var result = UninstallHandoff.Wait(UninstallHandoff.Folder(dir, id), out var completed);
            // If completion cannot be confirmed, the user settings folder is left as it is rather
            // than deleted after an uninstall whose outcome is unknown.
            if (!completed)
            {
                if (!o.Silent) SetupForm.Error("제거가 끝났는지 확인하지 못해 사용자 설정 폴더를 그대로 두었습니다.");
                return (int)SetupExit.Failed;
            }
            // A null result is treated as success; only a non-Ok code stops the user-folder
            // clean-up.
            if (result is not null and not (int)SetupExit.Ok) return result.Value;
        }

        try
        {
            // Clean-up errors are reported but do not change the exit code, which stays Ok.
            Installer.CleanUserFolders(settingsDir, purge);
        }
        catch (Exception e) when (e is SetupException or IOException or UnauthorizedAccessException)
        {
            if (!o.Silent) SetupForm.Error(e.Message);
        }

        return (int)SetupExit.Ok;
    }

    private static bool IsInstalledSetup(string exe)
    {
        try
        {
            // Paths are compared as full paths, ignoring case; any path-resolution error simply
            // means "not the installed Setup".
            return string.Equals(Path.GetFullPath(exe), Path.GetFullPath(InstalledSetupPath()),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or
                                   IOException or SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// 설치된 Setup을 사용자 임시 폴더 아래 전용 폴더에 복사해 그 복사본으로 제거를 이어 간다
    /// </summary>
    private static int ContinueFromUserTemp(Options o, string[] args, string exe, bool confirmed, bool purge)
    {
        // Each run gets its own folder, named with the prefix and a new id, so the overwrite:
        // false copy below always targets an empty folder.
        var folder = Path.Combine(UserTempDir(), UserTempPrefix + UninstallHandoff.NewId());
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, "MinoLor.Setup.exe");
        File.Copy(exe, copy, overwrite: false);

        // The child starts in the system folder, so its current directory is not inside the
        // install folder that is about to be removed.
        var psi = new ProcessStartInfo(copy)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.SystemDirectory,
        };
        psi.ArgumentList.Add("--uninstaller=" + Path.GetFullPath(exe));
        if (confirmed) psi.ArgumentList.Add("--confirmed");
        if (purge) psi.ArgumentList.Add("/PURGE");
        // Arguments are copied only up to the first /D=, and nothing after it is forwarded. /PURGE
        // and --confirmed are skipped because they were added above from the answers already
        // given. For example, [/uninstall, /PURGE, /D=C:\x] becomes --uninstaller=…, /PURGE,
        // /uninstall, /D=C:\x.
        foreach (var a in args.TakeWhile(a => !a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)))
        {
            if (!a.Equals("/PURGE", StringComparison.OrdinalIgnoreCase) &&
                !a.Equals("--confirmed", StringComparison.OrdinalIgnoreCase))
                psi.ArgumentList.Add(a);
        }
        if (o.InstallDir is { } dir) psi.ArgumentList.Add("/D=" + Path.GetFullPath(dir));

        // The copy is not awaited, so this process exits with Ok while the copy carries on with
        // the uninstall.
        StartProcess(psi);
        return (int)SetupExit.Ok;
    }

    /// <summary>
    /// 보조 복사본을 실어 날랐던 전용 폴더를 잠시 기다린 뒤에 지운다 — 받은 경로가
    /// 정말 그 폴더 안을 가리킬 때만 지우고, 다른 폴더는 지우지 않는다
    /// </summary>
    private static void ScheduleUserTempCleanup(string exe)
    {
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(exe));
            // Clean-up goes ahead only when the executable's folder starts with UserTempPrefix and
            // sits directly under the temp folder. An executable anywhere else, including the
            // installed Setup, leaves every folder untouched.
            if (dir is null ||
                !Path.GetFileName(dir).StartsWith(UserTempPrefix, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetDirectoryName(dir),
                               Path.TrimEndingDirectorySeparator(Path.GetFullPath(UserTempDir())),
                               StringComparison.OrdinalIgnoreCase))
                return;
            // ping with -n 3 waits about two seconds, giving this process time to exit and release
            // its executable before rd /s /q removes the folder.
            using var p = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                $"/c ping 127.0.0.1 -n 3 >nul & rd /s /q \"{dir}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Environment.SystemDirectory,
            });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // 전용 폴더가 남는 것은 제거를 실패로 바꿀 일이 아니다
        }
    }

    /// <summary>
    /// The AsyncLocal override takes precedence, so the path can be replaced for one async flow
    /// without affecting others.
    /// </summary>
    private static string ExePath => ExePathOverride.Value ?? Environment.ProcessPath ?? "";

    internal static SetupEnvironment CreateEnvironment(Options o)
    {
        // With a sandbox root, every location comes from the sandbox; an explicit /D= install
        // directory replaces the default in either case.
        var env = o.SandboxRoot is null
            ? SetupEnvironment.CreateReal()
            : SetupEnvironment.CreateSandbox(o.SandboxRoot);
        if (o.InstallDir is not null) env.InstallDir = o.InstallDir;
        return env;
    }

    /// <summary>
    /// 업데이트 적용·복구의 진입점. 설치 폴더에서 실행됐으면 보호된 업데이트 폴더의 복사본으로 갈아탄다
    /// </summary>
    private static int RunUpdater(Options o, string[] args)
    {
        var env = CreateEnvironment(o);
        var machine = new UpdateLocations(env.MachineUpdatesDir);

        var selfExe = Environment.ProcessPath ?? "";
        // An updater running from the install or previous-version folder would sit inside the
        // folders being swapped, so it hands over to a copy in the machine updates area.
        if (IsUnder(selfExe, env.InstallDir) || IsUnder(selfExe, env.PreviousDir))
            return RelaunchUpdaterCopy(env, machine, selfExe, args);

        // 상대 요청 경로는 현재 디렉터리를 옮기기 전에 절대 경로로 붙잡아 둔다
        if (o.UpdateRequest is not null) o.UpdateRequest = Path.GetFullPath(o.UpdateRequest);

        // 마무리에서 옮기거나 지울 폴더 안에 현재 디렉터리가 있으면 밖으로 옮긴다
        LeaveSwapFolders(env);

        // 앱이 이 프로세스를 실행하고 곧 끝나므로 부모가 끝나기를 잠깐 기다린다
        if (o.ParentPid > 0)
            try
            {
                using var parent = Process.GetProcessById(o.ParentPid);
                // Waits at most 15 seconds; if the parent is still running, the update continues
                // anyway.
                parent.WaitForExit(15000);
            }
            catch (ArgumentException)
            {
                // 이미 없다
            }

        UpdateLocations? user = null;
        if (o.UpdateRequest is { } request)
        {
            var path = Path.GetFullPath(request);
            // Only a file named request.json is accepted; its folder becomes the per-user update
            // location.
            if (!Path.GetFileName(path).Equals("request.json", StringComparison.OrdinalIgnoreCase))
                return (int)SetupExit.UpdateRefused;
            user = new UpdateLocations(Path.GetDirectoryName(path)!);
        }

        // onSlot means this is the copy made by RelaunchUpdaterCopy. The recovery command points
        // at that same copy; otherwise it points at the fixed updater path, and it always carries
        // /recover-update and --no-launch.
        var onSlot = IsUnder(selfExe, machine.Root);
        var recovery = new List<string>
            { onSlot ? selfExe : Path.Combine(machine.UpdaterDir, "MinoLor.Setup.exe"), "/recover-update", "--no-launch" };
        if (o.SandboxRoot is { } sandbox) { recovery.Add("--sandbox-root"); recovery.Add(sandbox); }
        var updateRequest = o.UpdateRequest is { } requested ? UpdateRequestStore.ReadRequest(requested) : null;
        var settings = UpdateSettings.FromAssembly(typeof(Program).Assembly);
        var updater = new UpdaterOptions
        {
            Machine = machine,
            User = user,
            Settings = settings,
            RecoveryCommand = CommandLine.Join(recovery),

            FetchLatest = cancel =>
            {
                // Fetching is refused when updates are disabled, surfacing as a network-type
                // UpdateException.
                if (!settings.Enabled)
                    throw new UpdateException(UpdateError.Network, "updates are off in this build", null);
                using var http = new UpdateHttp(settings, UpdateRuntime.CurrentRid);
                // The updater callback is synchronous, so the async fetch is blocked on here.
                return http.GetLatestAsync(cancel).GetAwaiter().GetResult();
            },

            // 요청에 Restart가 있을 때만 진행 창을 띄운다
            ShowProgress = updateRequest?.Restart ?? false,
        };

        // Old updater copies are removed only by a copy running from the updates slot, which
        // passes its own folder.
        if (onSlot) Updater.DeleteOldUpdaterCopies(machine, Path.GetDirectoryName(selfExe));

        // The apply branch takes the request path; recovery only launches the app when --no-launch
        // is absent.
        var outcome = o.ApplyUpdate ? Updater.Apply(env, o.UpdateRequest, updater)
                                    : Updater.Recover(env, updater, launchApp: !o.NoLaunch);

        // 대기 중인 업데이트가 없으면 이 복사본의 폴더는 다음 재시작 때 지운다
        if (onSlot && !env.IsSandbox && !File.Exists(machine.PendingFile))
            ShellHandlers.DeleteAtRestart(Path.GetDirectoryName(selfExe));

        // Both Committed and NothingToDo count as success; any outcome not listed becomes Failed.
        return outcome switch
        {
            UpdaterOutcome.Committed or UpdaterOutcome.NothingToDo => (int)SetupExit.Ok,
            UpdaterOutcome.Busy => (int)SetupExit.UpdateBusy,
            UpdaterOutcome.AppRunning or UpdaterOutcome.Aborted => (int)SetupExit.AppRunning,
            UpdaterOutcome.Refused => (int)SetupExit.UpdateRefused,
            UpdaterOutcome.RolledBack => (int)SetupExit.UpdateRolledBack,
            _ => (int)SetupExit.Failed,
        };
    }

    /// <summary>
    /// 현재 디렉터리가 설치 폴더·이전 버전 폴더·업데이트 폴더 안에 있으면 시스템 폴더로 옮긴다
    /// </summary>
    private static void LeaveSwapFolders(SetupEnvironment env)
    {
        // A separator is appended so that a current directory equal to a watched folder also
        // counts. For example, with cwd C:\App and InstallDir C:\App, "C:\App\" starts with the
        // prefix "C:\App\", whereas "C:\App" alone would not.
        var cwd = Path.TrimEndingDirectorySeparator(Environment.CurrentDirectory) + Path.DirectorySeparatorChar;
        if (IsUnder(cwd, env.InstallDir) || IsUnder(cwd, env.PreviousDir) ||
            IsUnder(cwd, env.MachineUpdatesDir))
            Environment.CurrentDirectory = Environment.SystemDirectory;
    }

    private static bool IsUnder(string file, string dir)
    {
        // The trailing separator keeps sibling folders from matching: C:\App2\x.exe does not start
        // with "C:\App\".
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(file).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 설치 폴더에서 실행된 업데이트 도우미는 보호된 업데이트 폴더에 복사본을 만들어 그것으로 다시 시작하고 자신은 끝낸다
    /// </summary>
    private static int RelaunchUpdaterCopy(SetupEnvironment env, UpdateLocations machine,
                                           string exe, string[] args)
    {
        string copy;
        try
        {
            // A null handle means another party holds the machine updates folder, which is
            // reported as UpdateBusy. The lock is released when the try block ends, before the
            // child process starts.
            using var lockHandle = MachineDir.Open(machine, env.TrustedWriters, env.MachineGrantees);
            if (lockHandle is null) return (int)SetupExit.UpdateBusy;
            // The run folder name uses the first 8 hex digits of a new GUID.
            var run = machine.UpdaterRun(Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(run);
            // A run folder that turns out to be a reparse point is deleted, and nothing is copied
            // into it.
            if (FolderOps.IsReparsePoint(run))
            {
                FolderOps.TryDeleteTree(run);
                return (int)SetupExit.UpdateRefused;
            }
            copy = Path.Combine(run, "MinoLor.Setup.exe");
            // The copy uses overwrite: false, so an existing file throws instead of being
            // replaced.
            File.Copy(exe, copy, false);
        }
        catch (UpdateException)
        {
            return (int)SetupExit.UpdateRefused;
        }

        var psi = new ProcessStartInfo(copy) { UseShellExecute = false };
        // The new --parent-pid goes first and any older one is removed, so the copy waits only for
        // this process.
        psi.ArgumentList.Add("--parent-pid=" + Environment.ProcessId);
        foreach (var a in args)
            if (!a.StartsWith("--parent-pid=", StringComparison.OrdinalIgnoreCase))
                psi.ArgumentList.Add(a);
        using var child = Process.Start(psi);
        return (int)SetupExit.Ok;
    }

    /// <summary>
    /// Returns the string unchanged when it is non-empty and has no space or quote. Otherwise
    /// embedded quotes are removed and the result is wrapped in quotes: "a b" becomes "\"a b\"",
    /// and "" becomes "\"\"".
    /// </summary>
    internal static string Quote(string s) => s.Length > 0 && !s.Contains(' ') && !s.Contains('"') ? s : "\"" + s.Replace("\"", "") + "\"";

    private static Func<Stream> PayloadSource(Options o)
    {
        // The payload is checked once here, so a missing payload fails with PayloadMissing before
        // any install work. The returned factory opens a new stream on every call, and the caller
        // disposes it.
        if (o.PayloadPath is { } path)
        {
            if (!File.Exists(path))
                throw new SetupException(SetupExit.PayloadMissing, "설치에 필요한 파일이 없습니다: " + path);
            return () => File.OpenRead(path);
        }
        var asm = Assembly.GetExecutingAssembly();
        // Without an external path, the payload must be embedded as the "payload.zip" resource.
        if (asm.GetManifestResourceInfo("payload.zip") == null)
            throw new SetupException(SetupExit.PayloadMissing, "설치 파일이 불완전합니다. 설치 파일을 다시 내려받아 실행하세요.");
        return () => asm.GetManifestResourceStream("payload.zip")!;
    }

    // 기계 단위로 설치된 Setup의 경로
    internal static Func<string> InstalledSetupPath = () =>
    {
        var env = SetupEnvironment.CreateReal(false);
        // env.Root is disposed even when building the path throws.
        try { return Path.Combine(Path.GetFullPath(env.InstallDir), "MinoLor.Setup.exe"); }
        finally { env.Root.Dispose(); }
    };

    internal static Func<string, string, ElevatedRun> ElevatedStarter = Elevation.RunAs;

    internal static Func<ProcessStartInfo, int> StartProcess = psi =>
    {
        using var p = Process.Start(psi);
        // Returns the new process id, or 0 when Process.Start returns null.
        return p?.Id ?? 0;
    };

    // 제거용 복사본을 둘 사용자 임시 폴더
    internal static Func<string> UserTempDir = Path.GetTempPath;

    /// <summary>
    /// An AsyncLocal, so a value set in one async flow does not leak into another.
    /// </summary>
    internal static readonly AsyncLocal<string?> ExePathOverride = new();

    private static int RunInstall(Options o)
    {
        var env = CreateEnvironment(o);
        var payload = PayloadSource(o);
        int code;
        // A silent install calls the installer directly, and its exceptions propagate to Main;
        // otherwise the form runs the install and returns the exit code.
        if (o.Silent)
        {
            Installer.Install(env, payload);
            code = (int)SetupExit.Ok;
        }
        else
            code = SetupForm.RunInstall(env, payload, o);
        // Per-user update state is cleared only by a non-elevated process, and only after success.
        if (code == (int)SetupExit.Ok && !Elevation.IsElevated())
            Installer.ClearUserUpdateState(env.UpdatesDir); // 설치가 성공했을 때만
        return code;
    }

    /// <summary>
    /// 이전의 사용자 단위 설치가 있으면 손대지 않고 로그에만 남긴다
    /// </summary>
    private static void NoteOldPerUserInstall()
    {
        try
        {
            using var hkcu = SetupEnvironment.OpenUserRoot();
            var old = Registrar.ReadInstallLocation(hkcu);
            // An older per-user install is only logged to the temp folder, never changed. Read or
            // write errors are ignored.
            if (old is { Length: > 0 })
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "MinoLor.Setup.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} 이전 사용자 단위 설치 발견(그대로 둠): {old}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException) { }
    }

    private static int RunUninstall(Options o)
    {
        var env = CreateEnvironment(o);
        env.InstallDir = Path.GetFullPath(env.InstallDir);
        // Trailing backslashes are trimmed on both sides, so C:\App and C:\App\ compare equal.
        bool runningFromTarget = string.Equals((Path.GetDirectoryName(ExePath) ?? "").TrimEnd('\\'),
                                               Path.GetFullPath(env.InstallDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        // 확인·데이터 삭제 여부는 스테이지 1에서 묻는다 — 이미 물은 답이면(Confirmed) 다시 묻지 않는다
        bool purge = o.Purge;
        // Stage 2 and confirmed runs never ask again. Purge is offered only when not elevated,
        // matching the per-user clean-up below, which also runs only when not elevated.
        if (!o.Silent && !o.Stage2 && !o.Confirmed)
        {
            var (go, alsoData) = SetupForm.ConfirmUninstall(env.SettingsDir, offerPurge: !Elevation.IsElevated());
            if (!go) return (int)SetupExit.Ok; // 사용자가 취소했다 — 아무 일도 하지 않는다
            purge = alsoData;
        }

        // 설치 폴더에서 실행됐으면 자기 파일을 지울 수 없으니 업데이트 폴더의 복사본으로 다시 시작한다
        if (runningFromTarget && !o.Stage2)
        {
            // This check comes after the confirmation dialog, so the copy receives the user's
            // purge answer.
            RelaunchFromTemp(env, o, purge);
            return (int)SetupExit.Ok; // 이 프로세스는 끝낸다 — 실제 제거는 복사본이 맡는다
        }

        // 스테이지 2는 원본이 끝나기를 잠깐 기다린다
        if (o.Stage2 && o.ParentPid > 0)
            try
            {
                using var parent = Process.GetProcessById(o.ParentPid);
                // Any failure to find or wait for the parent is ignored, and the wait is capped at
                // 15 seconds.
                parent.WaitForExit(15000);
            }
            catch { } // 이미 없다

        LeaveSwapFolders(env);

        var code = (int)SetupExit.Ok;
        try
        {
            // 조용한 제거에는 강제 종료를 묻지 않는다
            var unknown = Installer.Uninstall(env,
                o.Silent ? null : () => SetupForm.AskForceClose());

            // The user's folders are cleaned here only when not elevated; an elevated run leaves
            // them to the standard-user stage.
            if (!Elevation.IsElevated())
                Installer.CleanUserFolders(env.SettingsDir, purge);

            if (!o.Silent)
            {
                var msg = "MinoLor를 제거했습니다. 문서 파일은 삭제하지 않았습니다.";
                // The message lists at most 10 untouched files and then adds "..." if there are
                // more.
                if (unknown.Count > 0)
                    msg += $"\r\n\r\n설치 폴더에 MinoLor가 설치하지 않은 파일 {unknown.Count}개가 있어 남겨 두었습니다:\r\n"
                         + string.Join("\r\n", unknown.Take(10)) + (unknown.Count > 10 ? "\r\n..." : "");
                SetupForm.Info(msg);
            }
        }
        catch (SetupException e) { code = Report(o, e.Code, SetupError.Describe(e)); }
        catch (Exception e) { code = Report(o, SetupExit.Failed, SetupError.Describe(e)); }

        // 결과를 써 두고 원본이 읽게 한다
        if (o.Stage2)
        {
            // The result is written only when an id was passed, for the standard-user stage
            // waiting on that id.
            if (o.UninstallId is { } uninstallId)
                UninstallHandoff.WriteResult(ExePath, uninstallId, code);
            // Self clean-up runs only after a successful uninstall.
            if (code == (int)SetupExit.Ok)
                ScheduleSelfCleanup(env);
        }
        return code;
    }

    /// <summary>
    /// 제거가 끝난 뒤 잠시 기다렸다가 uninstall-* 복사본이 든 업데이트 폴더를 통째로 지운다.
    /// 그 위의 "Quasavex" 폴더가 비어 있으면 그것도 지운다
    /// </summary>
    private static void ScheduleSelfCleanup(SetupEnvironment env)
    {
        var dir = Path.GetDirectoryName(Environment.ProcessPath);
        var updates = Path.GetDirectoryName(dir);
        // Deletion goes ahead only when this executable's folder starts with "uninstall-" and its
        // parent is exactly the machine updates folder; otherwise nothing is deleted.
        if (!Path.GetFileName(dir)!.StartsWith("uninstall-", StringComparison.OrdinalIgnoreCase) ||
            updates is null || !string.Equals(updates, env.MachineUpdatesDir, StringComparison.OrdinalIgnoreCase))
            return;
        // ping with -n 4 waits about three seconds for this process to exit, then removes the
        // whole updates folder.
        var command = $"/c ping 127.0.0.1 -n 4 >nul & rd /s /q \"{updates}\"";
        var vendor = Path.GetDirectoryName(updates);
        // rd without /s removes this parent folder only if it is empty; a folder with other
        // content stays.
        if (vendor is not null && Path.GetFileName(vendor).Equals("Quasavex", StringComparison.OrdinalIgnoreCase))
            command += $" & rd \"{vendor}\"";
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), command)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Environment.SystemDirectory,
        });
    }

    /// <summary>
    /// 설치 폴더에서 실행된 제거 프로그램을 업데이트 폴더 아래 uninstall-* 폴더로 복사해
    /// 스테이지 2로 다시 시작한다
    /// </summary>
    private static void RelaunchFromTemp(SetupEnvironment env, Options o, bool purge)
    {
        var machine = new UpdateLocations(env.MachineUpdatesDir);
        string temp, copy;
        try
        {
            // A null lock means an update is in progress, reported as AppRunning; an unsafe folder
            // throws UpdateException, which becomes UnsafeInstallDir.
            using var machineLock = MachineDir.Open(machine, env.TrustedWriters, env.MachineGrantees)
                ?? throw new SetupException(SetupExit.AppRunning, "MinoLor 업데이트가 진행 중입니다. 끝난 뒤 다시 시도하세요.");
            // The hand-off id, when present, names the folder, which ties it to the waiting stage;
            // otherwise 8 hex digits of a new GUID are used.
            temp = Path.Combine(machine.Root, "uninstall-" + (o.UninstallId ?? Guid.NewGuid().ToString("N")[..8]));
            // A leftover folder or reparse point under that name is removed before the folder is
            // created.
            if (Directory.Exists(temp) || FolderOps.IsReparsePoint(temp)) FolderOps.TryDeleteTree(temp);
            Directory.CreateDirectory(temp);
        }
        catch (UpdateException e)
        {
            throw new SetupException(SetupExit.UnsafeInstallDir, "업데이트 폴더가 관리자 전용이 아닙니다: " + e.Message);
        }
        copy = Path.Combine(temp, "MinoLor.Setup.exe");
        // The copy overwrites any existing file and happens after the lock has been released.
        File.Copy(ExePath, copy, overwrite: true);

        var psi = new ProcessStartInfo(copy)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.SystemDirectory,
        };
        psi.ArgumentList.Add("/uninstall");
        psi.ArgumentList.Add("--stage2");
        // Stage 2 receives this process id so it can wait for this process to exit before deleting
        // the install folder.
        psi.ArgumentList.Add("--parent-pid=" + Environment.ProcessId);
        if (o.Silent) psi.ArgumentList.Add("/S");
        if (purge) psi.ArgumentList.Add("/PURGE");
        if (o.UninstallId is { } uninstallId) psi.ArgumentList.Add("--uninstall-id=" + uninstallId);
        if (o.SandboxRoot is { } sandbox)
        {
            // 격리 경로는 절대 경로로 보낸다 — 복사본의 작업 폴더는 시스템 폴더라 상대 경로는 같은 곳이 아니다
            psi.ArgumentList.Add("--sandbox-root");
            psi.ArgumentList.Add(Path.GetFullPath(sandbox));
        }
        // env.InstallDir was already made absolute, so the copy, running from the system folder,
        // resolves the same path.
        if (o.InstallDir != null) psi.ArgumentList.Add("/D=" + env.InstallDir);

        var pid = StartProcess(psi);
        // The child's process id is recorded in the uninstall folder only when a hand-off id
        // exists.
        if (o.UninstallId is not null) UninstallHandoff.WritePid(temp, pid);
    }

    private static int Report(Options? o, SetupExit code, string message)
    {
        // Silent and update runs stay quiet; the dialog also appears when no options are
        // available.
        if (o is null || (!o.Silent && !o.ApplyUpdate && !o.RecoverUpdate)) SetupForm.Error(message);
        return (int)code;
    }
}
