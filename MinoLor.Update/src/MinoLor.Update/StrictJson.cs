/*
 * Wraps System.Text.Json with tighter rules for manifest input. Parse checks the size, drops a
 * UTF-8 BOM and validates the UTF-8. It then parses with comments and trailing commas disallowed
 * and depth capped at 16, requires an object root and walks the tree to reject duplicate keys. On
 * success the caller owns and must dispose the returned document. The accessors each read one
 * property and throw ManifestMissingField or, through Invalid, ManifestInvalidField.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Unicode;

namespace MinoLor.Update;

/// <summary>Strict parsing: UTF-8 (a BOM is dropped), no duplicates, hard limits.</summary>
internal static class StrictJson
{
    public static JsonDocument Parse(ReadOnlyMemory<byte> utf8, int maxBytes)
    {
        // The size is checked before the BOM is removed, so the three BOM bytes count toward the
        // limit.
        if (utf8.Length > maxBytes) throw new UpdateException(UpdateError.ManifestTooLarge, $"{utf8.Length} > {maxBytes} B");
        var span = utf8.Span;
        if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
            utf8 = utf8[3..]; // the BOM is dropped
        // Validates the whole buffer, including bytes inside string values, before the parser sees
        // it.
        if (!Utf8.IsValid(utf8.Span)) throw new UpdateException(UpdateError.ManifestInvalidJson, "invalid UTF-8");
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(utf8, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16,
            });
        }
        catch (JsonException ex)
        {
            throw new UpdateException(UpdateError.ManifestInvalidJson, ex.Message, ex);
        }

        // The document is disposed on every failure path below; it is returned undisposed only
        // after all checks pass.
        try
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new UpdateException(UpdateError.ManifestInvalidJson, "root is not an object");
            CheckTree(doc.RootElement);
            return doc;
        }
        catch (InvalidOperationException ex)
        {
            // GetString in CheckTree throws InvalidOperationException for a string that cannot be
            // decoded, for example a lone surrogate escape; it is reported as invalid JSON.
            doc.Dispose();
            throw new UpdateException(UpdateError.ManifestInvalidJson, ex.Message, ex);
        }
        catch
        {
            doc.Dispose();
            throw;
        }
    }

    // Duplicate keys survive the parser, so the whole tree is checked.
    private static void CheckTree(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var p in element.EnumerateObject())
                {
                    // Names are compared ordinally, so "a" and "A" are distinct keys; nested
                    // objects are checked by recursion.
                    if (!names.Add(p.Name)) throw new UpdateException(UpdateError.ManifestDuplicateKey, p.Name);
                    CheckTree(p.Value);
                }
                break;
            case JsonValueKind.Array:
                foreach (var e in element.EnumerateArray()) CheckTree(e);
                break;
            case JsonValueKind.String:
                element.GetString(); // the string must decode
                break;
        }
    }

    public static JsonElement Required(JsonElement obj, string name)
    {
        // Duplicate keys were already rejected in Parse, so this lookup cannot pick between two
        // values.
        if (!obj.TryGetProperty(name, out var value))
            throw new UpdateException(UpdateError.ManifestMissingField, name);
        return value;
    }

    public static string String(JsonElement obj, string name, int maxLength)
    {
        var v = Required(obj, name);
        if (v.ValueKind != JsonValueKind.String) throw Invalid(name, "not a string");
        var s = v.GetString()!;
        // Length is counted in UTF-16 code units, not bytes.
        if (s.Length > maxLength) throw Invalid(name, "too long");
        return s;
    }

    public static long Integer(JsonElement obj, string name, long min, long max)
    {
        var v = Required(obj, name);
        // The raw-text check rejects number forms such as 1.0, 1e3 or 1E3 even when the value is
        // integral; TryGetInt64 then rejects values outside the long range.
        if (v.ValueKind != JsonValueKind.Number || v.GetRawText().Any(c => c is not (>= '0' and <= '9' or '-')) ||
            !v.TryGetInt64(out var n))
            throw Invalid(name, "not an integer");
        if (n < min || n > max) throw Invalid(name, $"{n} outside {min}..{max}");
        return n;
    }

    public static string Sha256(JsonElement obj, string name)
    {
        var s = String(obj, name, 64);
        // String already caps the length at 64, so this requires exactly 64 digits; upper-case hex
        // fails.
        if (s.Length != 64 || s.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw Invalid(name, "not 64 lower-case hex digits");
        return s;
    }

    public static UpdateException Invalid(string name, string why) => new(UpdateError.ManifestInvalidField, $"{name}: {why}");
}
