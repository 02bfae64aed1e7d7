/*
 * Tests UpdateStager, ReleaseVerifier, the request and health stores, UpdateReconciler and
 * UpdateLock, each on a new empty folder. Staging through TestFiles.Stage unpacks an archive into
 * the ready folder for its version and records ready state. After any refusal, nothing may remain
 * except the download directory, and the tests check this by listing the root. The reconciler
 * tests stage a release and then vary the running settings, the machine area and whether the
 * archive was kept, to see when a prepared release is discarded.
 */
using System.Text;
using MinoLor.Update;
using Xunit;

namespace MinoLor.Tests;

/// <summary>Staging an archive, verifying a release folder, the hand-over files, the reconciler and the area lock.</summary>
public class UpdateStagingTests
{
    [Fact]
    public void StageWritesReadyJsonAndTheVersionFolder()
    {
        var loc = new UpdateLocations(TestFiles.NewFolder());
        var archive = TestFiles.ReleaseZip(TestFiles.ReleaseFiles());
        // The staged release is version 1.0.0 at sequence 1, and it contains docs/readme.txt with
        // the text "hello".
        var ready = TestFiles.Stage(loc, archive);

        Assert.Equal(loc.Ready("1.0.0"), ready.Folder);
        Assert.Equal(ready, UpdateStateStore.ReadReady(loc));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(ready.Folder, "docs", "readme.txt")));
        Assert.True(File.Exists(Path.Combine(ready.Folder, "release.json")));
        // When keepArchive is not set, staging leaves no archive in the download folder.
        Assert.False(File.Exists(loc.Download("MinoLor-1.0.0-win-x64.zip")));
        // The root holds exactly the ready folder and the download directory. The listing is
        // sorted because GetDirectories returns no fixed order.
        Assert.Equal([loc.Ready("1.0.0"), loc.DownloadDir], Directory.GetDirectories(loc.Root).Order());
    }

    /// <summary>
    /// Each fault name maps to the error that staging must raise; two different faults share
    /// ReleaseFileMismatch.
    /// </summary>
    public static TheoryData<string, UpdateError> BadArchives => new()
    {
        { "traversal", UpdateError.ZipInvalidPath },
        { "extra", UpdateError.ReleaseExtraFile },
        { "missing", UpdateError.ReleaseMissingFile },
        { "hash", UpdateError.ReleaseFileMismatch },
        { "identity", UpdateError.ReleaseFileMismatch },
        { "no-release", UpdateError.ReleaseMissing },
    };

    [Theory]
    [MemberData(nameof(BadArchives))]
    public void StageRefusesABadArchiveAndLeavesNothing(string fault, UpdateError expected)
    {
        var loc = new UpdateLocations(TestFiles.NewFolder());
        // listed is what release.json announces and inZip is what the archive actually holds;
        // copying it lets each fault change one side only.
        var listed = TestFiles.ReleaseFiles();
        var inZip = new Dictionary<string, byte[]>(listed);
        switch (fault)
        {
            // An entry name that climbs out of the target folder.
            case "traversal": inZip["../evil.txt"] = [1]; break;
            case "extra": inZip["extra.txt"] = [1]; break;
            case "missing": inZip.Remove("docs/readme.txt"); break;
            // The content keeps the same length but changes case, so only the hash differs from
            // the listed entry.
            case "hash": inZip["docs/readme.txt"] = Encoding.ASCII.GetBytes("HELLO"); break;
            // The listed and the zipped bytes agree here, so the hash matches. The refusal must
            // therefore come from checking what MinoLor.dll contains, which is not an assembly.
            case "identity": listed["MinoLor.dll"] = inZip["MinoLor.dll"] = Encoding.ASCII.GetBytes("not an assembly"); break;
        }
        // This archive holds all the files but no release.json.
        var archive = fault == "no-release"
            ? TestFiles.Zip(listed.Select(f => (f.Key, f.Value)))
            : TestFiles.ReleaseZip(listed, inZip);

        Assert.Equal(expected, Assert.Throws<UpdateException>(() => TestFiles.Stage(loc, archive)).Error);
        Assert.Null(UpdateStateStore.ReadReady(loc));
        // A refusal leaves no ready state and no version folder behind, only the download
        // directory.
        Assert.Equal([loc.DownloadDir], Directory.GetDirectories(loc.Root));
    }

    [Fact]
    public void StageRefusesAnArchiveThatIsNotTheOneAnnounced()
    {
        var loc = new UpdateLocations(TestFiles.NewFolder());
        var archive = TestFiles.ReleaseZip(TestFiles.ReleaseFiles());
        var latest = TestFiles.Latest(archive);
        var path = Path.Combine(loc.Root, "a.zip");
        // The last byte is flipped, so the file has the right length but the wrong hash.
        File.WriteAllBytes(path, [.. archive[..^1], (byte)(archive[^1] ^ 1)]);
        Assert.Equal(UpdateError.HashMismatch, Assert.Throws<UpdateException>(() =>
            UpdateStager.Stage(path, latest, latest.For("win-x64")!, loc)).Error);
        // The file is still the tampered one, yet ReleaseMismatch comes out rather than
        // HashMismatch. So the entry is compared with the announced release before the file is
        // hashed.
        Assert.Equal(UpdateError.ReleaseMismatch, Assert.Throws<UpdateException>(() =>
            UpdateStager.Stage(path, latest, latest.For("win-x64")! with { Size = 1 }, loc)).Error);
    }

    [Fact]
    public void VerifyFolderChecksInventoryAndHashes()
    {
        var loc = new UpdateLocations(TestFiles.NewFolder());
        var files = TestFiles.ReleaseFiles();
        var ready = TestFiles.Stage(loc, TestFiles.ReleaseZip(files));
        var release = ReleaseManifest.Parse(File.ReadAllBytes(Path.Combine(ready.Folder, "release.json")));
        // A freshly staged folder passes with its inventory as listed.
        ReleaseVerifier.VerifyFolder(ready.Folder, release, allowInstallManifest: false);

        // An extra install-manifest.txt is refused unless allowInstallManifest is true.
        var manifest = Path.Combine(ready.Folder, "install-manifest.txt");
        File.WriteAllText(manifest, "x");
        Assert.Equal(UpdateError.ReleaseExtraFile, Assert.Throws<UpdateException>(() =>
            ReleaseVerifier.VerifyFolder(ready.Folder, release, allowInstallManifest: false)).Error);
        ReleaseVerifier.VerifyFolder(ready.Folder, release, allowInstallManifest: true);

        // The steps build on one another: the manifest file stays in the folder, so the later
        // calls pass true to reach the next check.
        File.WriteAllText(Path.Combine(ready.Folder, "docs", "readme.txt"), "HELLO");
        Assert.Equal(UpdateError.ReleaseFileMismatch, Assert.Throws<UpdateException>(() =>
            ReleaseVerifier.VerifyFolder(ready.Folder, release, true)).Error);
        File.Delete(Path.Combine(ready.Folder, "docs", "readme.txt"));
        Assert.Equal(UpdateError.ReleaseMissingFile, Assert.Throws<UpdateException>(() =>
            ReleaseVerifier.VerifyFolder(ready.Folder, release, true)).Error);
    }

    /// <summary>
    /// Each case puts a host config file into both the listing and the archive, so the inventory
    /// and the hashes pass. A probing path, a startup hook, a deps.json library path that leaves
    /// the folder, or any runtimeconfig.dev.json is still refused as ReleaseHostConfig.
    /// </summary>
    [Theory]
    [InlineData("MinoLor.runtimeconfig.json", """{"runtimeOptions":{"additionalProbingPaths":["C:\\x"]}}""")]
    [InlineData("MinoLor.runtimeconfig.json", """{"runtimeOptions":{"configProperties":{"STARTUP_HOOKS":"x.dll"}}}""")]
    [InlineData("MinoLor.deps.json", """{"libraries":{"x/1.0":{"path":"../outside"}}}""")]
    [InlineData("MinoLor.runtimeconfig.dev.json", "{}")]
    public void HostConfigMayNotNameCodeLocations(string name, string json)
    {
        var files = TestFiles.ReleaseFiles();
        files[name] = Encoding.UTF8.GetBytes(json);
        var loc = new UpdateLocations(TestFiles.NewFolder());
        Assert.Equal(UpdateError.ReleaseHostConfig, Assert.Throws<UpdateException>(() =>
            TestFiles.Stage(loc, TestFiles.ReleaseZip(files))).Error);
    }

    [Fact]
    public void RequestAndHealthReachTheUpdaterWithTheirJsonNames()
    {
        var loc = new UpdateLocations(TestFiles.NewFolder());
        var request = new UpdateRequest(UpdateRequest.CurrentSchema, "1.0.0", 1, @"C:\MinoLor", loc.Ready("1.0.0"), true,
            "nonce-1234", 42, [new UpdateRequestFile(@"C:\a.pdf", 3)], 0, DateTimeOffset.UtcNow);
        UpdateRequestStore.WriteRequest(loc, request);
        var read = UpdateRequestStore.ReadRequest(loc.RequestFile)!;
        // Files is compared on its own line, element by element, because the record's equality
        // would compare the collection as a reference. Copying read.Files in lets every other
        // field be compared by value.
        Assert.Equal(request with { Files = read.Files }, read);
        Assert.Equal(request.Files, read.Files);
        // The stored JSON uses camel-case property names such as "readyFolder".
        Assert.Contains("\"readyFolder\"", File.ReadAllText(loc.RequestFile));

        var health = new UpdateHealth("nonce-1234", "1.0.0", 7, "check", DateTimeOffset.UtcNow);
        UpdateRequestStore.WriteHealth(loc, health);
        Assert.Equal(health, UpdateRequestStore.ReadHealth(loc));
        // A truncated health file reads as null instead of throwing.
        File.WriteAllText(loc.HealthFile, "{");
        Assert.Null(UpdateRequestStore.ReadHealth(loc));
    }

    [Fact]
    public void ReconcilerDiscardsAStaleReadyRelease()
    {
        var user = new UpdateLocations(TestFiles.NewFolder());
        // The archive is kept, so this release is complete and newer than what is running.
        var ready = TestFiles.Stage(user, TestFiles.ReleaseZip(TestFiles.ReleaseFiles()), keepArchive: true);
        var running = new UpdateSettings { Version = "0.9.0", Sequence = 0 };

        // A false result means that nothing was discarded.
        Assert.False(UpdateReconciler.Reconcile(user, null, running)); // newer and complete: kept
        Assert.NotNull(UpdateStateStore.ReadReady(user));

        var machine = new UpdateLocations(TestFiles.NewFolder());
        // Any pending file in the machine area, even "{}", stops the discard while the running
        // sequence already matches.
        File.WriteAllText(machine.PendingFile, "{}");
        Assert.False(UpdateReconciler.Reconcile(user, machine, running with { Sequence = 1 })); // an apply is pending
        Assert.NotNull(UpdateStateStore.ReadReady(user));

        var log = new List<string>();
        // Running sequence 1 means that 1.0.0 is installed, so the ready state, the version folder
        // and the kept archive are removed, and exactly one log line is written.
        Assert.True(UpdateReconciler.Reconcile(user, null, running with { Sequence = 1 }, log.Add)); // installed now
        Assert.Null(UpdateStateStore.ReadReady(user));
        Assert.False(Directory.Exists(ready.Folder));
        Assert.False(File.Exists(user.Download("MinoLor-1.0.0-win-x64.zip")));
        Assert.Equal(["prepared 1.0.0 discarded: installed"], log);
    }

    [Fact]
    public void ReconcilerDiscardsAReleaseWhoseArchiveIsGoneOrThatFailed()
    {
        var user = new UpdateLocations(TestFiles.NewFolder());
        var running = new UpdateSettings { Version = "0.9.0", Sequence = 0 };
        TestFiles.Stage(user, TestFiles.ReleaseZip(TestFiles.ReleaseFiles()));
        // The archive was not kept, so the release is discarded even though it is newer.
        Assert.True(UpdateReconciler.Reconcile(user, null, running));

        var machine = new UpdateLocations(TestFiles.NewFolder());
        TestFiles.Stage(user, TestFiles.ReleaseZip(TestFiles.ReleaseFiles()), keepArchive: true);
        // A failure record for 1.0.0 at sequence 1 in the machine area makes the reconciler
        // discard the ready release held in the user area.
        UpdateStateStore.AddFailed(machine, new FailedVersion("1.0.0", 1, "check", DateTimeOffset.UtcNow));
        Assert.True(UpdateReconciler.Reconcile(user, machine, running));
        Assert.Null(UpdateStateStore.ReadReady(user));
    }

    [Fact]
    public void TheAreaLockIsHeldOnce()
    {
        var loc = new UpdateLocations(TestFiles.NewFolder());
        Assert.False(UpdateLock.IsHeld(loc));
        using (var held = UpdateLock.TryAcquire(loc))
        {
            Assert.NotNull(held);
            // While the lock is held, a second TryAcquire returns null and staging into the same
            // area fails with Busy.
            Assert.Null(UpdateLock.TryAcquire(loc));
            Assert.True(UpdateLock.IsHeld(loc));
            Assert.Equal(UpdateError.Busy, Assert.Throws<UpdateException>(() =>
                TestFiles.Stage(loc, TestFiles.ReleaseZip(TestFiles.ReleaseFiles()))).Error);
        }
        // Disposing the handle releases the lock, so it can be taken again.
        Assert.False(UpdateLock.IsHeld(loc));
        using var again = UpdateLock.TryAcquire(loc);
        Assert.NotNull(again);
    }
}
