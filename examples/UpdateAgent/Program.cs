// Example of the MinoLor.Update library: does what the MinoLor app does to update itself, step by step.
//   UpdateAgent.exe <install dir> [--restart] [--url https://host/path/]
// 1. reads the installed release (version, sequence) from <install dir>\MinoLor.dll
// 2. fetches latest.json and decides (UpdateDecision.Evaluate)
// 3. downloads and stages the archive into the user's update area (or reuses the one already staged)
// 4. writes request.json and starts <install dir>\MinoLor.Setup.exe /apply-update, then exits so the swap can run
// The update base URL is --url, else this program's own MinoLorUpdateUrl metadata (dotnet publish
// -p:MinoLorUpdateUrl=https://host/path/), which is where the app itself keeps it.
using System.Diagnostics;
using System.Reflection;
using MinoLor.Update;

namespace MinoLor.Examples.UpdateAgent;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        string? install = null, url = null;
        var restart = false;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--restart") restart = true;
            else if (args[i] == "--url" && i + 1 < args.Length) url = args[++i];
            else if (install is null && !args[i].StartsWith("--", StringComparison.Ordinal)) install = args[i];
            else return Usage();
        }
        if (install is null) return Usage();
        install = Path.TrimEndingDirectorySeparator(Path.GetFullPath(install));

        try
        {
            // 1. The installed release. The agent is not the app, so it reads the app's build identity from MinoLor.dll.
            var installed = UpdateSettings.FromAssembly(Assembly.LoadFrom(Path.Combine(install, "MinoLor.dll")));
            url ??= UpdateSettings.FromAssembly(typeof(Program).Assembly).BaseUrl?.AbsoluteUri;
            var current = installed with { BaseUrl = UpdateSettings.ParseBaseUrl(url) };
            Console.WriteLine($"installed : MinoLor {current.Version}, sequence {current.Sequence}, in {install}");
            if (!current.Enabled)
            {
                Console.WriteLine($"updates are off: no https base URL ({url ?? "none"}); pass --url https://host/path/");
                return 1;
            }
            Console.WriteLine($"server    : {current.BaseUrl}");

            // The app's user-scope update area, and the admin area beside the install that the updater owns.
            var loc = UpdateLocations.Default;
            var machine = UpdateLocations.ForInstall(install);
            // As at the app's start: drop a prepared release that is stale (installed, failed or archive gone).
            UpdateReconciler.Reconcile(loc, machine, current, line => Console.WriteLine("reconcile : " + line));

            // 2. latest.json and the decision.
            using var http = new UpdateHttp(current, UpdateRuntime.CurrentRid);
            var latest = await http.GetLatestAsync(CancellationToken.None);
            Console.WriteLine($"latest    : MinoLor {latest.Version}, sequence {latest.Sequence}" +
                              (latest.Notes.Length > 0 ? $" ({latest.Notes})" : ""));
            var verdict = UpdateDecision.Evaluate(current, latest, UpdateRuntime.CurrentRid, new CheckState(),
                UpdateStateStore.ReadFailed(loc, machine), UpdateStateStore.ReadReady(loc),
                UpdateDecision.FreeBytes(loc.Root), out var entry);
            Console.WriteLine($"verdict   : {verdict}");

            // 3. Download and stage, or reuse the release staged by an earlier run.
            ReadyRelease ready;
            if (verdict == UpdateVerdict.Download)
            {
                var archive = loc.Download(entry!.Archive);
                Console.WriteLine($"download  : {entry.Archive} ({entry.Size} bytes) to {archive}");
                await http.DownloadArchiveAsync(entry, archive, CancellationToken.None);
                Console.WriteLine($"stage     : {entry.UnpackedSize} bytes into {loc.Ready(latest.Version)}");
                // keepArchive: the updater copies the archive from the download folder, so it must stay.
                ready = UpdateStager.Stage(archive, latest, entry, loc, keepArchive: true);
            }
            else if (verdict == UpdateVerdict.AlreadyReady)
                ready = UpdateStateStore.ReadReady(loc)!;
            else
            {
                Console.WriteLine("nothing to apply");
                return 0;
            }
            Console.WriteLine($"ready     : {ready.Version}/{ready.Sequence} in {ready.Folder}");

            // 4. The request for the updater; it waits for this process (appPid) to exit before it swaps.
            var request = new UpdateRequest(UpdateRequest.CurrentSchema, latest.Version, latest.Sequence, install,
                ready.Folder, restart, Guid.NewGuid().ToString("N"), Environment.ProcessId, [], -1, DateTimeOffset.UtcNow);
            UpdateRequestStore.WriteRequest(loc, request);
            Console.WriteLine($"request   : {loc.RequestFile}");

            var setup = new ProcessStartInfo(Path.Combine(install, "MinoLor.Setup.exe")) { UseShellExecute = false };
            foreach (var a in new[] { "/apply-update", "--request", loc.RequestFile }) setup.ArgumentList.Add(a);
            using var updater = Process.Start(setup);
            Console.WriteLine($"updater   : started {setup.FileName} /apply-update (pid {updater?.Id}); its result goes to " +
                              machine.StatusFile);
            return 0;
        }
        catch (UpdateException e)
        {
            Console.Error.WriteLine($"update failed: {e.Message}");
            for (var inner = e.InnerException; inner is not null; inner = inner.InnerException)
                Console.Error.WriteLine($"  because: {inner.Message}");
            return 1;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Console.Error.WriteLine($"update failed: {e.GetType().Name}: {e.Message}");
            return 1;
        }
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: UpdateAgent.exe <install dir> [--restart] [--url https://host/path/]");
        return 2;
    }
}
