// Stand-in for the MinoLor PDF app: the real app is a separate program and not part of this project.
// It only answers what the setup calls it with:
//   --update-check <nonce>                      write health.json (stage "check"), exit 0, no window
//   --update-health <nonce> [--page N] files... write health.json (stage "ui"), then show its window
//   anything else (nothing, file paths, --merge <file>)  show its window naming the arguments
using System.Runtime.InteropServices;
using MinoLor.Update;

namespace MinoLor.Stub;

internal static class Program
{
    private const string Title = "MinoLor (stand-in)";

    [STAThread]
    private static int Main(string[] args)
    {
        var version = UpdateSettings.FromAssembly(typeof(Program).Assembly).Version;

        if (args.Length >= 2 && args[0] == "--update-check")
        {
            WriteHealth(args[1], version, "check");
            return 0;
        }

        if (args.Length >= 2 && args[0] == "--update-health")
        {
            WriteHealth(args[1], version, "ui");
            string? page = null;
            var files = new List<string>();
            for (var i = 2; i < args.Length; i++)
            {
                if (args[i] == "--page" && i + 1 < args.Length)
                    page = args[++i];
                else
                    files.Add(args[i]);
            }
            var text = $"MinoLor {version} (stand-in) started after an update.\n\n" +
                       (files.Count == 0 ? "No files." : "Files:\n" + string.Join("\n", files)) +
                       (page is null ? "" : $"\nPage: {page}");
            ShowWindow(text);
            return 0;
        }

        ShowWindow(args.Length == 0
            ? $"MinoLor {version} (stand-in), no arguments."
            : $"MinoLor {version} (stand-in) was given:\n" + string.Join("\n", args));
        return 0;
    }

    private static void WriteHealth(string nonce, string version, string stage) =>
        UpdateRequestStore.WriteHealth(UpdateLocations.Default,
            new UpdateHealth(nonce, version, Environment.ProcessId, stage, DateTimeOffset.UtcNow));

    // "Its window": a plain user32 message box, no WinForms.
    private static void ShowWindow(string text) => MessageBoxW(IntPtr.Zero, text, Title, MbOk | MbIconInformation);

    private const uint MbOk = 0x0;
    private const uint MbIconInformation = 0x40;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
