using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MinoLor.Setup;

/// <summary>Shell calls: the Start-menu shortcut (IShellLinkW) and the association change notice (SHChangeNotify).</summary>
internal static partial class Native
{
    private const int ShcneAssocChanged = 0x08000000;
    private const int ShcnfIdList = 0;

    /// <summary>
    /// Runs on the caller's thread when it is already STA; otherwise it hands itself to a new STA
    /// thread and blocks until that thread finishes.
    /// </summary>
    public static void CreateShortcut(string lnk, string target, string workingDir, string description)
    {
        // The shell link object lives in a single-threaded apartment; off one, it runs on its own STA thread.
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            Exception? failure = null;
            var sta = new Thread(() =>
            {
                try { CreateShortcut(lnk, target, workingDir, description); }
                catch (Exception e) { failure = e; }
            });
            sta.SetApartmentState(ApartmentState.STA);
            sta.Start();
            sta.Join();
            // A failure on the STA thread is captured there and rethrown here, so the caller sees
            // it as if the call had run on its own thread.
            if (failure is not null) throw failure;
            return;
        }
        // The finally releases the COM object even when a setter or Save throws.
        var link = (IShellLinkW)new ShellLink();
        try
        {
            link.SetPath(target);
            link.SetWorkingDirectory(workingDir);
            link.SetDescription(description);
            // Icon index 0 of the target executable is used as the shortcut icon.
            link.SetIconLocation(target, 0);
            ((IPersistFile)link).Save(lnk, true);
        }
        finally
        {
            Marshal.ReleaseComObject(link);
        }
    }

    /// <summary>
    /// The notice has no item pointers, so both are zero, and the shell refreshes association state
    /// as a whole.
    /// </summary>
    public static void NotifyAssociationsChanged() => SHChangeNotify(ShcneAssocChanged, ShcnfIdList, 0, 0);

    [LibraryImport("shell32.dll")]
    private static partial void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink;

    /// <summary>
    /// COM calls these members by vtable slot, so every method must stay declared in this exact
    /// order, including ones never called here.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int max, nint data, int flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int max, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(nint hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
