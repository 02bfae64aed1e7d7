using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MinoLor.Setup;

/// <summary>
/// The MinoLor app started for the signed-in user. An elevated setup must not hand its rights to the app, so it
/// starts the app with the token of the user's shell (the desktop's Explorer).
/// </summary>
internal sealed partial class AppProcess : IDisposable
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenDuplicate = 0x2;
    private const uint PrimaryTokenAccess = 0x18B; // query, duplicate, assign primary, adjust default and session id
    private const int SecurityImpersonation = 2, TokenPrimary = 1;
    private const uint WaitObject0 = 0;

    private readonly SafeProcessHandle _handle;
    private readonly IDisposable? _owner;

    private AppProcess(int id, SafeProcessHandle handle, IDisposable? owner)
    {
        Id = id;
        _handle = handle;
        _owner = owner;
    }

    public int Id { get; }

    public bool HasExited => WaitForSingleObject(_handle, 0) == WaitObject0;

    public int ExitCode => GetExitCodeProcess(_handle, out var code) ? code : throw new Win32Exception();

    public bool WaitForExit(TimeSpan timeout) =>
        WaitForSingleObject(_handle, (uint)Math.Clamp(timeout.TotalMilliseconds, 0, uint.MaxValue - 1)) == WaitObject0;

    public void Kill()
    {
        TerminateProcess(_handle, 1);
        WaitForExit(TimeSpan.FromSeconds(5));
    }

    /// <summary>Starts <paramref name="exe"/> as the signed-in user; null when it could not start.</summary>
    public static AppProcess? StartUnelevated(string exe, string workingDir, IReadOnlyList<string> args)
    {
        try
        {
            if (Elevation.IsElevated()) return StartAsShellUser(exe, workingDir, args);
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = workingDir };
            foreach (var a in args) psi.ArgumentList.Add(a);
            var process = Process.Start(psi);
            return process is null ? null : new AppProcess(process.Id, process.SafeHandle, process);
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            Trace.WriteLine("Setup: app start failed: " + e.Message);
            return null;
        }
    }

    private static AppProcess? StartAsShellUser(string exe, string workingDir, IReadOnlyList<string> args)
    {
        // Without a shell window (no Explorer shell, as under Wine) the desktop window's process stands for the user.
        var shell = GetShellWindow() is var window and not 0 ? window : GetDesktopWindow();
        if (shell == 0 || GetWindowThreadProcessId(shell, out var shellPid) == 0) return null;
        using var shellProcess = OpenProcess(ProcessQueryLimitedInformation, false, shellPid);
        if (shellProcess.IsInvalid || !OpenProcessToken(shellProcess, TokenDuplicate, out var shellToken)) return null;
        using (shellToken)
        {
            if (!DuplicateTokenEx(shellToken, PrimaryTokenAccess, 0, SecurityImpersonation, TokenPrimary, out var token))
                return null;
            using (token)
            {
                var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>() };
                if (!CreateProcessWithTokenW(token, 0, exe, CommandLine.Join([exe, .. args]), 0, 0, workingDir,
                        ref startup, out var created))
                    return null;
                CloseHandle(created.Thread);
                return new AppProcess(created.ProcessId, new SafeProcessHandle(created.Process, ownsHandle: true), null);
            }
        }
    }

    public void Dispose()
    {
        if (_owner is null) _handle.Dispose();
        else _owner.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfo
    {
        public int Size;
        public nint Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public nint Reserved2, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [LibraryImport("user32.dll")]
    private static partial nint GetShellWindow();

    [LibraryImport("user32.dll")]
    private static partial nint GetDesktopWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, nint attributes,
        int impersonation, int type, out SafeAccessTokenHandle duplicate);

    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CreateProcessWithTokenW(SafeAccessTokenHandle token, uint logonFlags, string application,
        string commandLine, uint creationFlags, nint environment, string currentDirectory, ref StartupInfo startup,
        out ProcessInformation created);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);

    [LibraryImport("kernel32.dll")]
    private static partial uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetExitCodeProcess(SafeProcessHandle process, out int exitCode);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool TerminateProcess(SafeProcessHandle process, int exitCode);
}
