/*
 * Base of the setup tests. xUnit makes one instance per test, so each test gets a fresh temporary
 * folder holding a fake MinoLor.Setup.exe and a sandboxed SetupEnvironment built on it. Dispose
 * destroys that sandbox.
 */
using System.Text;
using MinoLor.Setup;

namespace MinoLor.Tests;

/// <summary>A setup sandbox (files under a temporary folder, registry under the test key of HKCU) with an install.</summary>
public abstract class SetupSandbox : IDisposable
{
    protected readonly string Base = TestFiles.NewFolder();
    internal readonly SetupEnvironment Env;

    protected SetupSandbox()
    {
        var setupExe = Path.Combine(Base, "MinoLor.Setup.exe");
        File.WriteAllText(setupExe, "setup");
        Env = SetupEnvironment.CreateSandbox(Base, setupExePath: setupExe);
    }

    /// <summary>
    /// Returns a factory, so each call of it builds a new zip stream from the same files.
    /// </summary>
    internal static Func<Stream> Payload(params (string Name, string Text)[] files) =>
        () => new MemoryStream(TestFiles.Zip(files.Select(f => (f.Name, Encoding.UTF8.GetBytes(f.Text)))));

    internal static readonly Func<Stream> AppPayload = Payload(("MinoLor.exe", "app 0.9"), ("MinoLor.dll", "dll 0.9"),
        ("MinoLor.Shell.dll", "handler"), ("runtimes/native.dll", "native"));

    /// <summary>
    /// A missing key or value reads as null. The empty name reads the key's default value.
    /// </summary>
    internal object? Registry(string path, string name = "")
    {
        using var key = Env.Root.OpenSubKey(path);
        return key?.GetValue(name);
    }

    public void Dispose() => Env.DestroySandbox();
}
