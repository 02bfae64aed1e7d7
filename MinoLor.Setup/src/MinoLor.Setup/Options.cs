/*
 * Turns setup's command-line tokens into one object of switches and values, then rejects switch
 * combinations that cannot run together. Parse reads tokens left to right: /D= takes the rest of
 * the line as the install folder and stops, known switches match without regard to case, value
 * switches take the following token through Next, and the prefixed --parent-pid=, --uninstall-id=
 * and --uninstaller= forms are checked in place. Elevation is unknown at parse time, so
 * CheckTestOptions is a separate call made once it is known.
 */
namespace MinoLor.Setup;

internal sealed class Options
{
    /// <summary>
    /// ConfirmedFlag is compared after lowercasing, while the two prefixes are matched with their
    /// value attached and the text after the = is the value.
    /// </summary>
    public const string ConfirmedFlag = "--confirmed";
    public const string UninstallIdFlag = "--uninstall-id=";
    public const string UninstallerFlag = "--uninstaller=";

    public bool Silent, Uninstall, SetDefault, Purge, Stage2;
    public bool NoLaunch;
    public bool ElevatedRelaunch;

    public bool Confirmed;

    /// <summary>Updater가 요청 파일을 소비해 교체·검증을 수행.</summary>
    public bool ApplyUpdate;

    /// <summary>시스템 RunOnce 복구.</summary>
    public bool RecoverUpdate;

    public string? InstallDir;
    /// <summary>전부 시험 전용.</summary>
    public string? SandboxRoot;
    public string? PayloadPath;
    public string? UpdateRequest;
    public string? UninstallId;

    public string? Uninstaller;

    /// <summary>설치를 시작한 쪽의 프로세스 번호.</summary>
    public int ParentPid;

    /// <summary>옵션이 잘못되면 <see cref="ArgumentException"/>을 던진다.</summary>
    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // MSI 자동화가 /D=<경로>를 넘기면 굴러온 공백으로 나뉠 수 있다. 뒤 토큰은 그 경로가 끝난 것이다.
            // 경로의 겉 따옴표는 .cmd가 /D="…\"로 붙인 것까지 떼 낸다.
            if (a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))
            {
                // Example: the tokens "/D=C:\My" and "Apps\MinoLor" give "C:\My Apps\MinoLor"; a
                // run of spaces in the path comes back as a single space, because the split
                // already dropped it.
                var rest = string.Join(' ', new[] { a[3..] }.Concat(args.Skip(i + 1)));
                o.InstallDir = rest.Trim().Trim('"');
                if (o.InstallDir.Length == 0) throw new ArgumentException("/D= 경로가 비어 있습니다.");
                // Tokens after /D= are never read as switches, so /D= must come last.
                break;
            }
            // Lowercasing lets /S, /Silent and --STAGE2 match; the prefixed forms under default
            // compare the original token and ignore case.
            switch (a.ToLowerInvariant())
            {
                case "/s" or "-s" or "/silent": o.Silent = true; break;
                case "/uninstall": o.Uninstall = true; break;
                case "/set-default": o.SetDefault = true; break;
                case "/purge": o.Purge = true; break;
                case "--stage2": o.Stage2 = true; break;
                case ConfirmedFlag: o.Confirmed = true; break;
                case "--sandbox-root": o.SandboxRoot = Next(args, ref i); break;
                case "--payload": o.PayloadPath = Next(args, ref i); break;
                case "/apply-update": o.ApplyUpdate = true; break;
                case "/recover-update": o.RecoverUpdate = true; break;
                case "--request": o.UpdateRequest = Next(args, ref i); break;
                case "--no-launch": o.NoLaunch = true; break;
                case "--elevated": o.ElevatedRelaunch = true; break;
                default:
                    if (a.StartsWith("--parent-pid=", StringComparison.OrdinalIgnoreCase))
                        o.ParentPid = int.Parse(a["--parent-pid=".Length..]);
                    else if (a.StartsWith(UninstallIdFlag, StringComparison.OrdinalIgnoreCase))
                        o.UninstallId = UninstallHandoff.IsValidId(a[UninstallIdFlag.Length..])
                            ? a[UninstallIdFlag.Length..]
                            : throw Bad(a);
                    else if (a.StartsWith(UninstallerFlag, StringComparison.OrdinalIgnoreCase))
                    {
                        // The path must be fully qualified and end in the setup executable name:
                        // C:\App\MinoLor.Setup.exe passes, while a relative path or any other file
                        // name throws.
                        var path = a[UninstallerFlag.Length..];
                        o.Uninstaller = Path.IsPathFullyQualified(path)
                            && Path.GetFileName(path).Equals(SetupEnvironment.SetupExeName, StringComparison.OrdinalIgnoreCase)
                            ? path : throw Bad(a);
                    }
                    else throw new ArgumentException("알 수 없는 옵션: " + a);
                    break;
            }
        }
        // These checks run only after every token is read, so switch order does not matter:
        // "--request r.json /apply-update" passes the second check.
        if (o.ApplyUpdate && o.RecoverUpdate) throw new ArgumentException("/apply-update와 /recover-update는 함께 쓸 수 없습니다.");
        if (o.ApplyUpdate && o.UpdateRequest is null) throw new ArgumentException("/apply-update에는 --request 경로가 필요합니다.");
        if ((o.ApplyUpdate || o.RecoverUpdate) && (o.Uninstall || o.SetDefault)) throw new ArgumentException("업데이터 모드는 /uninstall·/set-default와 함께 쓸 수 없습니다.");
        if ((o.UninstallId is not null || o.Uninstaller is not null) && !o.Uninstall) throw new ArgumentException("--uninstall-id·--uninstaller는 /uninstall에서만 쓸 수 있습니다.");
        if (o.NoLaunch && !o.RecoverUpdate) throw new ArgumentException("--no-launch는 /recover-update에서만 쓸 수 있습니다.");
        if (o.PayloadPath is not null && o.SandboxRoot is null) throw new ArgumentException("--payload는 시험용 --sandbox-root와 함께만 쓸 수 있습니다.");
        if ((o.ApplyUpdate || o.RecoverUpdate) && o.InstallDir is not null) throw new ArgumentException("업데이터 모드에는 /D=를 쓸 수 없습니다.");
        return o;
    }

    /// <summary>--sandbox-root는 관리자 권한이 아닌 시험에서만 쓴다. 실제 권한으로 검사한다.</summary>
    public void CheckTestOptions(bool elevated)
    {
        if (elevated && SandboxRoot is not null)
            throw new ArgumentException("--sandbox-root는 관리자 권한이 아닌 시험에서만 쓸 수 있습니다.");
    }

    /// <summary>
    /// Advances i past the value so the loop skips it; when "--payload" is the last token, i
    /// reaches args.Length and the message names "--payload".
    /// </summary>
    private static string Next(string[] a, ref int i) =>
        ++i < a.Length ? a[i] : throw new ArgumentException(a[i - 1] + " 값이 필요합니다.");

    /// <summary>
    /// Returns rather than throws, so callers can write throw Bad(a) inside a conditional
    /// expression.
    /// </summary>
    private static ArgumentException Bad(string a) => new("잘못된 옵션: " + a);
}
