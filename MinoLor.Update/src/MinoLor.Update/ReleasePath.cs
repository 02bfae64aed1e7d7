using System;
using System.Linq;

namespace MinoLor.Update;

/// <summary>Safe relative release paths: the same check for <c>release.json</c> and for every archive
/// entry — there are never two sets of checks.</summary>
public static class ReleasePath
{
    public const int MaxLength = 400;

    /// <summary>
    /// A relative path: forward slashes, portable in one pass; exactly the same check for every component.
    /// </summary>
    public static bool IsValid(string path)
    {
        // Splitting on '/' yields an empty segment for a leading, trailing or doubled slash, so
        // IsValidSegment rejects all three.
        if (path.Length is > MaxLength or 0) return false;
        foreach (var segment in path.Split('/'))
            if (!IsValidSegment(segment)) return false;
        return true;
    }

    public static bool IsValidSegment(string seg)
    {
        // A single segment may hold at most 255 characters, and "." and ".." are never accepted.
        if (seg.Length is > 255 or 0 || seg is "." or "..") return false;
        if (seg[^1] is ' ' or '.') return false; // Win32 access trims these silently
        foreach (var c in seg)
            if (c < ' ' || c == 127 || "\"*/:<>?\\|".Contains(c)) return false;
        // Examples: "NUL.txt" has the stem "NUL" and "con .log" trims to "CON", so both are
        // rejected.
        var stem = seg; var cut = stem.IndexOf('.'); // device names take a name with any suffix
        if (cut >= 0) stem = stem[..cut];
        stem = stem.TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return false;
        // The check covers COM0–COM9 and LPT0–LPT9 and the superscript forms "COM¹" to "LPT³";
        // "COM10" passes because its stem is five characters long.
        if (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) &&
            (char.IsAsciiDigit(stem[3]) || stem[3] is '¹' or '²' or '³')) return false;
        return true;
    }

    /// <summary>Comparison key for case collisions.</summary>
    public static string Key(string path) => path.ToUpperInvariant();
}
