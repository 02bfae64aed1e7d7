/*
 * Runs Installer.Install and Installer.Uninstall inside the SetupSandbox, with files under a
 * temporary base folder and registry values under Env.Root. Each test installs a small zip payload
 * and checks the files, the install manifest, the registry keys and the shortcut. It then checks
 * what a second install, an uninstall or a refused payload leaves behind.
 */
using MinoLor.Setup;
using Xunit;

namespace MinoLor.Tests;

/// <summary>Install, install again and uninstall through <see cref="Installer"/> in a sandbox.</summary>
public class InstallerTests : SetupSandbox
{
    [Fact]
    public void InstallRegistersEverythingAndUninstallRemovesItKeepingUserFiles()
    {
        Installer.Install(Env, AppPayload);
        var install = Env.InstallDir;
        Assert.Equal("app 0.9", File.ReadAllText(Path.Combine(install, "MinoLor.exe")));
        Assert.Equal("setup", File.ReadAllText(Env.SetupCopyPath));
        // MinoLor.Setup.exe is listed even though the payload has no such entry, so the installer
        // adds its own copy. The zip path runtimes/native.dll is listed with a backslash, and the
        // manifest names itself.
        Assert.Equal(["install-manifest.txt", "MinoLor.dll", "MinoLor.exe", "MinoLor.Setup.exe", "MinoLor.Shell.dll", @"runtimes\native.dll"],
            File.ReadAllLines(Path.Combine(install, Installer.ManifestName)));
        Assert.Equal($"\"{Env.SetupCopyPath}\" /uninstall", Registry(Registrar.UninstallPath, "UninstallString"));
        Assert.Equal(install, Registry(Registrar.UninstallPath, "InstallLocation"));
        Assert.Equal($"\"{Env.AppExePath}\" \"%1\"", Registry($@"{Registrar.ClassesPath}\{SetupEnvironment.ProgId}\shell\open\command"));
        Assert.NotNull(Registry($@"{Registrar.ClassesPath}\.pdf\OpenWithProgids", SetupEnvironment.ProgId));
        Assert.Equal(SetupEnvironment.ProgId, Registry(Registrar.CapabilitiesPath + @"\FileAssociations", ".pdf"));
        Assert.Equal($"\"{Env.AppExePath}\" --merge \"%1\"",
            Registry($@"{Registrar.ClassesPath}\SystemFileAssociations\.pdf\shell\MinoLor.Merge\command"));
        Assert.True(File.Exists(Env.ShortcutPath));
        var version = (string)Registry(Registrar.UninstallPath, "DisplayVersion")!;
        // The shell handler is also copied into a folder named by the registered DisplayVersion
        // under ShellDir.
        Assert.True(File.Exists(Path.Combine(Env.ShellDir, version, "MinoLor.Shell.dll")));

        Directory.CreateDirectory(Path.Combine(install, "notes"));
        File.WriteAllText(Path.Combine(install, "notes", "mine.txt"), "user");
        // Uninstall returns the files it left behind. The only one left is the user's file, which
        // the manifest does not name.
        var left = Installer.Uninstall(Env);

        Assert.Equal([Path.Combine(install, "notes", "mine.txt")], left);
        Assert.Equal(left, Directory.GetFiles(install, "*", SearchOption.AllDirectories));
        Assert.False(File.Exists(Env.ShortcutPath));
        Assert.False(Directory.Exists(Env.ShellDir));
        Assert.Null(Registry(Registrar.UninstallPath, "UninstallString"));
        using var classes = Env.Root.OpenSubKey(Registrar.ClassesPath);
        // Every key created under the classes path is gone; a missing classes key passes too.
        Assert.Empty(classes?.GetSubKeyNames() ?? []);
        Assert.Null(Registry(Registrar.RegisteredApplicationsPath, SetupEnvironment.AppName));
    }

    [Fact]
    public void InstallingAgainReplacesTheInstallAndCarriesUserFilesOver()
    {
        Installer.Install(Env, AppPayload);
        File.WriteAllText(Path.Combine(Env.InstallDir, "settings.ini"), "user");
        // The second payload lacks MinoLor.Shell.dll and runtimes/native.dll, so old files that
        // are missing from it disappear. settings.ini is carried over but kept out of the new
        // manifest.
        Installer.Install(Env, Payload(("MinoLor.exe", "app 1.0"), ("MinoLor.dll", "dll 1.0")));

        Assert.Equal("app 1.0", File.ReadAllText(Env.AppExePath));
        Assert.Equal("user", File.ReadAllText(Path.Combine(Env.InstallDir, "settings.ini")));
        Assert.False(File.Exists(Path.Combine(Env.InstallDir, "runtimes", "native.dll")));
        Assert.DoesNotContain("settings.ini", File.ReadAllLines(Path.Combine(Env.InstallDir, Installer.ManifestName)));
        // Only these four entries remain under the base folder, so no other work folder is left
        // next to the install.
        Assert.Equal(["install", "install.shell", "MinoLor.Setup.exe", "programs"],
            Directory.GetFileSystemEntries(Base).Select(Path.GetFileName).Order(StringComparer.OrdinalIgnoreCase));

        // A user file that cannot be moved stops the carry-over; the files after it stay in the old folder.
        Directory.CreateDirectory(Path.Combine(Env.InstallDir, "notes"));
        File.WriteAllText(Path.Combine(Env.InstallDir, "notes", "mine.txt"), "user");
        // Opening the file without sharing makes its move fail during the carry-over.
        using (File.Open(Path.Combine(Env.InstallDir, "settings.ini"), FileMode.Open, FileAccess.Read, FileShare.None))
            Installer.Install(Env, AppPayload);
        // Exactly one copy of mine.txt exists anywhere under Base, so the stopped carry-over
        // neither loses nor duplicates it.
        Assert.Single(Directory.GetFiles(Base, "mine.txt", SearchOption.AllDirectories));
    }

    [Fact]
    public void APayloadThatEscapesTheFolderIsRefused()
    {
        // A zip entry whose path climbs out of the install folder fails the whole install. After
        // the failure the folder does not exist and nothing is registered.
        var e = Assert.Throws<SetupException>(() =>
            Installer.Install(Env, Payload(("MinoLor.exe", "app"), ("../../evil.txt", "x"))));
        Assert.Equal(SetupExit.Failed, e.Code);
        Assert.False(Directory.Exists(Env.InstallDir));
        Assert.Empty(Directory.GetFiles(Base, "evil.txt", SearchOption.AllDirectories));
        Assert.Null(Registry(Registrar.UninstallPath, "UninstallString"));
    }

    [Fact]
    public void InstallRefusesAFolderThatHoldsSomethingElseOrAPayloadWithoutTheApp()
    {
        Directory.CreateDirectory(Env.InstallDir);
        File.WriteAllText(Path.Combine(Env.InstallDir, "other.txt"), "x");
        // A folder that already holds an unrelated file gives UnsafeInstallDir. Once that folder
        // is emptied, a payload without MinoLor.exe gives PayloadMissing.
        Assert.Equal(SetupExit.UnsafeInstallDir, Assert.Throws<SetupException>(() => Installer.Install(Env, AppPayload)).Code);
        File.Delete(Path.Combine(Env.InstallDir, "other.txt"));
        Assert.Equal(SetupExit.PayloadMissing, Assert.Throws<SetupException>(() =>
            Installer.Install(Env, Payload(("readme.txt", "x")))).Code);
    }
}
