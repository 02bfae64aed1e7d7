/*
 * Checks a staged release folder against its release manifest. The folder's file set is compared
 * with the manifest's file list, and each listed file is checked for size and SHA-256. Host-config
 * JSON files are then scanned for keys or paths that point code loading elsewhere, and the main
 * assembly's embedded version and sequence are compared with the manifest. VerifyFolder runs these
 * checks in that order and throws UpdateException on the first failure. FullPath resolves every
 * manifest path and refuses any that leave the folder, and ReadBuildIdentity reads attributes from
 * PE metadata without loading the assembly.
 */
namespace MinoLor.Update;

using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Text.Json;

public static class ReleaseVerifier
{
    /// Verifies a staged release folder: the file inventory must equal { release.json,
    /// install-manifest.txt (when allowed), listed files } — any extra file fails; every listed
    /// file must match its size and SHA-256; host-config files must carry no code locations;
    /// and the main assembly's informational version and release sequence must equal
    /// release.json's version and sequence.
    public static void VerifyFolder(string folder, ReleaseManifest release, bool allowInstallManifest,
        CancellationToken cancel = default) => VerifyFolder(folder, release, allowInstallManifest, cancel, true);

    /// <summary>
    /// The bindIdentity flag lets internal callers skip the assembly identity check, while the
    /// public overload always passes true. Because checks stop at the first failure, an extra file
    /// is reported before any missing file or hash mismatch.
    /// </summary>
    internal static void VerifyFolder(string folder, ReleaseManifest release, bool allowInstallManifest,
        CancellationToken cancel, bool bindIdentity)
    {
        // Normalizing to an absolute path first gives GetRelativePath and FullPath the same root.
        folder = Path.GetFullPath(folder);
        FolderOps.RejectReparsePoints(folder);
        // Manifest paths and enumerated paths both pass through ReleasePath.Key, so membership
        // compares keys rather than raw strings, and duplicate manifest entries collapse into one
        // key.
        HashSet<string> expected = new(release.Files.Select(f => ReleasePath.Key(f.Path)), StringComparer.Ordinal)
        {
            ReleasePath.Key("release.json")
        };
        if (allowInstallManifest) expected.Add(ReleasePath.Key("install-manifest.txt"));
        // AttributesToSkip = None includes hidden and system files, which the default options
        // skip, so such files still count as extra.
        foreach (string file in Directory.EnumerateFiles(folder, "*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.None }))
        {
            // Converts to the manifest's '/' form, so "lib\a.dll" becomes "lib/a.dll".
            string rel = Path.GetRelativePath(folder, file).Replace('\\', '/');
            if (!expected.Contains(ReleasePath.Key(rel)))
                throw new UpdateException(UpdateError.ReleaseExtraFile, rel);
        }
        foreach (ReleaseFile rf in release.Files)
        {
            // Cancellation is checked once per file, not while a large file is being hashed.
            cancel.ThrowIfCancellationRequested();
            string full = FullPath(folder, rf.Path);
            if (!File.Exists(full))
                throw new UpdateException(UpdateError.ReleaseMissingFile, rf.Path);
            using FileStream fs = new(full, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
            // Size is compared before hashing, so a file of the wrong length fails without being
            // read through.
            if (fs.Length != rf.Size) throw new UpdateException(UpdateError.ReleaseFileMismatch, rf.Path + " size");
            // The digest is formatted as lowercase hex and compared ordinally with the manifest
            // string.
            if (Convert.ToHexStringLower(SHA256.HashData(fs)) != rf.Sha256)
                throw new UpdateException(UpdateError.ReleaseFileMismatch, rf.Path + " sha256");
        }
        // Host-config and identity checks run after hashing, so they read bytes already matched
        // against the manifest.
        VerifyHostConfig(folder, release);
        if (bindIdentity) VerifyBuildIdentity(folder, release);
    }

    internal static void VerifyHostConfig(string folder, ReleaseManifest release)
    {
        foreach (ReleaseFile rf in release.Files)
        {
            // When the path has no '/', LastIndexOf returns -1 and the whole path becomes the
            // name.
            string name = rf.Path[(rf.Path.LastIndexOf('/') + 1)..];
            if (name.EndsWith(".runtimeconfig.dev.json", StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(UpdateError.ReleaseHostConfig, rf.Path);
            bool runtime = name.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase);
            bool deps = name.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase);
            // Files that are neither runtimeconfig nor deps JSON need no content check.
            if (!runtime && !deps) continue;
            byte[] bytes = File.ReadAllBytes(FullPath(folder, rf.Path));
            JsonDocument parsed;
            try
            {
                // Comments and trailing commas are accepted, MaxDepth 64 bounds nesting, and parse
                // errors are rethrown as ReleaseHostConfig failures.
                parsed = JsonDocument.Parse(bytes,
                    new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip, MaxDepth = 64 });
            }
            catch (JsonException ex) { throw new UpdateException(UpdateError.ReleaseHostConfig, rf.Path + ": " + ex.Message, ex); }
            using JsonDocument doc = parsed;
            string? hit;
            // The empty parent means top-level properties never count as being under
            // configProperties.
            try { hit = FindHostConfigViolation(doc.RootElement, runtime, ""); }
            catch (InvalidOperationException ex) { throw new UpdateException(UpdateError.ReleaseHostConfig, rf.Path + ": " + ex.Message, ex); }
            if (hit is not null) throw new UpdateException(UpdateError.ReleaseHostConfig, rf.Path + ": " + hit);
        }
    }

    /// <summary>
    /// Walks the JSON depth-first and returns the first offending name (or name=value), or null if
    /// there is none. The parent argument is the name of the property holding e, and array items
    /// inherit their array's parent.
    /// </summary>
    private static string? FindHostConfigViolation(JsonElement e, bool runtimeConfig, string parent)
    {
        if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in e.EnumerateArray())
                if (FindHostConfigViolation(item, runtimeConfig, parent) is { } h) return h;
            return null;
        }
        // Scalars carry no property names, so there is nothing to check.
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (JsonProperty p in e.EnumerateObject())
        {
            if (runtimeConfig)
            {
                // additionalProbingPaths anywhere, and any code-location key directly under
                // configProperties, is denied.
                if (p.Name.Equals("additionalProbingPaths", StringComparison.OrdinalIgnoreCase))
                    return p.Name;
                // Only direct children of an object named configProperties count. For example,
                // {"configProperties":{"STARTUP_HOOKS":"x"}} returns "STARTUP_HOOKS", but the same
                // key at the root passes.
                if (parent.Equals("configProperties", StringComparison.OrdinalIgnoreCase)
                    && CodeLocationProperties.Contains(p.Name))
                    return p.Name;
            }
            else
            {
                // deps: every property name, and every string path/hashPath value, must be a
                // relative path without ".." segments or drive/colon markers.
                if (!IsSafeDepsPath(p.Name)) return p.Name;
                // For path and hashPath, a string value is checked too, so "path": "../x" returns
                // "path=../x". Non-string values are walked by the recursion below.
                if (p.Name.Equals("path", StringComparison.OrdinalIgnoreCase)
                    || p.Name.Equals("hashPath", StringComparison.OrdinalIgnoreCase))
                {
                    if (p.Value.ValueKind == JsonValueKind.String)
                    {
                        string? v = p.Value.GetString();
                        if (!IsSafeDepsPath(v!))
                            return p.Name + "=" + v;
                    }
                }
            }
            // Every value is recursed into, including ones just checked, so nested objects and
            // arrays are scanned.
            if (FindHostConfigViolation(p.Value, runtimeConfig, p.Name) is { } h) return h;
        }
        return null;
    }

    /// <summary>
    /// Splits on both separators. "lib/../x" fails and "lib/..x" passes, while any colon fails
    /// whether or not it marks a drive.
    /// </summary>
    static bool IsSafeDepsPath(string s) =>
        !s.StartsWith('/') && !s.StartsWith('\\') && !s.Contains(':')
        && !s.Split(['/', '\\']).Any(seg => seg == "..");

    /// Binds the main assembly's build identity to release.json's version and sequence.
    internal static void VerifyBuildIdentity(string folder, ReleaseManifest release)
    {
        (string? version, long? sequence) = ReadBuildIdentity(FullPath(folder, "MinoLor.dll"));
        // The message prints "?" for any part of the assembly identity that could not be read.
        if (version != release.Version || sequence != release.Sequence)
            throw new UpdateException(UpdateError.ReleaseFileMismatch,
                $"MinoLor.dll {version ?? "?"}/{sequence?.ToString() ?? "?"} ≠ release.json {release.Version}/{release.Sequence}");
    }

    /// Reads the informational version (without +commit) and the SelvotixReleaseSequence
    /// metadata from the assembly's metadata; duplicates or unreadable images yield (null, null).
    internal static (string? Version, long? Sequence) ReadBuildIdentity(string path)
    {
        try
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using System.Reflection.PortableExecutable.PEReader pe = new(fs);
            // An image without metadata has no attributes to read.
            if (!pe.HasMetadata) return (null, null);
            MetadataReader reader = pe.GetMetadataReader();
            string? version = null;
            long? sequence = null;
            foreach (CustomAttributeHandle h
                     in reader.GetAssemblyDefinition().GetCustomAttributes())
            {
                CustomAttribute ca = reader.GetCustomAttribute(h);
                // Only attributes whose constructor is a MemberReference on a TypeReference are
                // considered, so attribute types defined inside the assembly itself are skipped.
                if (ca.Constructor.Kind != HandleKind.MemberReference)
                    continue;
                MemberReference ctor = reader.GetMemberReference(
                    (MemberReferenceHandle)ca.Constructor);
                if (ctor.Parent.Kind != HandleKind.TypeReference) continue;
                TypeReference type = reader.GetTypeReference(
                    (TypeReferenceHandle)ctor.Parent);
                // Both the namespace and the type name must match, so a same-named attribute in
                // another namespace is ignored.
                if (reader.GetString(type.Namespace) != "System.Reflection") continue;
                string attr = reader.GetString(type.Name);
                BlobReader br = reader.GetBlobReader(ca.Value);
                // Every custom attribute blob begins with the prolog value 1, and anything else is
                // skipped as malformed.
                if (br.ReadUInt16() != 1) continue; // custom attribute blob prolog
                if (attr == "AssemblyInformationalVersionAttribute")
                {
                    string? info = br.ReadSerializedString();
                    // A second informational-version attribute voids the whole result, so no
                    // duplicate can decide which value is used.
                    if (version is not null) return (null, null); // never first-wins
                    int plus = info is null ? -1 : info.IndexOf('+');
                    // For example, "1.2.3+abc123" becomes "1.2.3".
                    version = plus >= 0 ? info![..plus] : info; // strip +commit
                }
                else if (attr == "AssemblyMetadataAttribute"
                         && br.ReadSerializedString() == "SelvotixReleaseSequence")
                {
                    // The first fixed argument is the key and the second is the value, and a
                    // repeated key also voids the result.
                    if (sequence is not null) return (null, null);
                    // NumberStyles.None admits digits only, with no sign or whitespace. An
                    // unparsable value becomes -1 rather than null, so a second copy of the key is
                    // still caught.
                    sequence = long.TryParse(br.ReadSerializedString(),
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out long v) ? v : -1;
                }
            }
            return (version, sequence);
        }
        catch (Exception ex) when (ex is BadImageFormatException or InvalidOperationException or IOException)
        {
            // Only these exception types yield (null, null), which then fails the identity
            // comparison, and any other exception propagates.
            return (null, null);
        }
    }

    internal static string FullPath(string folder, string relativePath)
    {
        // The path must pass ReleasePath.IsValid before any resolution is done.
        if (!ReleasePath.IsValid(relativePath)) throw new UpdateException(UpdateError.ZipInvalidPath, relativePath);
        // The trailing separator keeps sibling folders out of the prefix test. For example,
        // "C:\rel2\x" does not start with root "C:\rel\".
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // Resolving ".." through GetFullPath and then testing the prefix rejects any path that
        // lands outside the folder.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new UpdateException(UpdateError.ZipInvalidPath, relativePath);
        return full;
    }

    // Host-config keys that choose code locations; matched as whole names, case-insensitively.
    internal static readonly IReadOnlySet<string> CodeLocationProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "STARTUP_HOOKS",
        "APP_PATHS",
        "APP_NI_PATHS",
        "PROBING_DIRECTORIES",
        "NATIVE_DLL_SEARCH_DIRECTORIES",
        "PLATFORM_RESOURCE_ROOTS",
        "TRUSTED_PLATFORM_ASSEMBLIES",
        "APP_CONTEXT_DEPS_FILES",
        "APP_CONTEXT_BASE_DIRECTORY",
    };
}
