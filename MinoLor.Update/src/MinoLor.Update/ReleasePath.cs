using System;
using System.Linq;

namespace MinoLor.Update;

/// <summary>Безопасные относительные пути релиза (UPDATE-DESIGN §11.4): одна и та же проверка для
/// <c>release.json</c> и для каждой записи архива — двух наборов проверок не бывает.</summary>
public static class ReleasePath
{
    public const int MaxLength = 400;

    /// <summary>
    /// Относительный путь: прямые слэши, однопроходно переносимый; ровно та же проверка каждого компонента.
    /// </summary>
    public static bool IsValid(string path)
    {
        if (path.Length is > MaxLength or 0) return false;
        foreach (var segment in path.Split('/'))
            if (!IsValidSegment(segment)) return false;
        return true;
    }

    public static bool IsValidSegment(string seg)
    {
        if (seg.Length is > 255 or 0 || seg is "." or "..") return false;
        if (seg[^1] is ' ' or '.') return false; // доступ через Win32 обрезает молча (code.md §56)
        foreach (var c in seg)
            if (c < ' ' || c == 127 || "\"*/:<>?\\|".Contains(c)) return false;
        var stem = seg; var cut = stem.IndexOf('.'); // устройства захватывают имена с любым суффиксом
        if (cut >= 0) stem = stem[..cut];
        stem = stem.TrimEnd(' ').ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return false;
        if (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) &&
            (char.IsAsciiDigit(stem[3]) || stem[3] is '¹' or '²' or '³')) return false;
        return true;
    }

    /// <summary>Ключ сравнения для коллизий регистра (UPDATE-DESIGN §11.4).</summary>
    public static string Key(string path) => path.ToUpperInvariant();
}
