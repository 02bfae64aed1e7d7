/*
 * Declares a disposable registry key that setup code reaches through, with the shape of
 * Microsoft.Win32 RegistryKey members: opening and creating subkeys, reading, listing, writing and
 * deleting values, and deleting subkeys.
 */
using System;
using Microsoft.Win32;

namespace MinoLor.Setup;

/// <summary>
/// Rooted registry access. Primitive.
/// </summary>
internal interface ISetupRegistryKey : IDisposable
{
    // Keys.
    ISetupRegistryKey? OpenSubKey(string path, bool writable = false);
    /// <summary>
    /// Unlike OpenSubKey, whose result may be null, this returns a non-nullable key.
    /// </summary>
    ISetupRegistryKey CreateSubKey(string path, bool writable = true);

    // Values.
    object? GetValue(string name);
    RegistryValueKind GetValueKind(string name);
    string[] GetValueNames();
    string[] GetSubKeyNames();
    int SubKeyCount { get; }
    int ValueCount { get; }

    void SetValue(string name, object value,
        RegistryValueKind kind = RegistryValueKind.Unknown);
    void DeleteValue(string name, bool throwOnMissingValue = true);

    // Subkeys.
    void DeleteSubKey(string path, bool throwOnMissingSubKey = true);
    void DeleteSubKeyTree(string path, bool throwOnMissingSubKey = true);
}
