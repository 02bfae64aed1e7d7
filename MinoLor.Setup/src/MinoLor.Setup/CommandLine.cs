namespace MinoLor.Setup;

/// <summary>Windows command lines, quoted by the project's rule (<see cref="Program.Quote"/>).</summary>
internal static class CommandLine
{
    public static string Join(IEnumerable<string> args) => string.Join(' ', args.Select(Program.Quote));
}
