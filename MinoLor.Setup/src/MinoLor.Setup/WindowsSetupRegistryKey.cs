/*
 * Wraps a RegistryKey as an ISetupRegistryKey and forwards each call to it unchanged. Sub-keys
 * returned by CreateSubKey and OpenSubKey are wrapped as owned, so disposing each wrapper closes
 * its handle. A key passed in with ownsKey false stays open after Dispose, so the caller remains
 * responsible for it.
 */
#nullable enable
using Microsoft.Win32;

namespace MinoLor.Setup;

/// <summary><see cref="RegistryKey"/>를 <see cref="ISetupRegistryKey"/>로 감싼다. 키를 소유할 때만 닫는다.</summary>
internal sealed class WindowsSetupRegistryKey : ISetupRegistryKey, IDisposable
{
    private readonly RegistryKey _key;
    private readonly bool _ownsKey;

    public WindowsSetupRegistryKey(RegistryKey key, bool ownsKey = true)
    {
        _key = key;
        _ownsKey = ownsKey;
    }

    public ISetupRegistryKey CreateSubKey(string path, bool writable = true)
    {
        // RegistryKey.CreateSubKey opens the key if it already exists and creates it otherwise.
        return new WindowsSetupRegistryKey(_key.CreateSubKey(path, writable), true);
    }

    public ISetupRegistryKey? OpenSubKey(string path, bool writable = false)
    {
        RegistryKey? sub = _key.OpenSubKey(path, writable);
        // A missing sub-key becomes null rather than a wrapper around nothing.
        if (sub == null)
        {
            return null;
        }
        return new WindowsSetupRegistryKey(sub, true);
    }

    public object? GetValue(string name)
    {
        return _key.GetValue(name);
    }

    public RegistryValueKind GetValueKind(string name)
    {
        return _key.GetValueKind(name);
    }

    public string[] GetValueNames()
    {
        return _key.GetValueNames();
    }

    public string[] GetSubKeyNames()
    {
        return _key.GetSubKeyNames();
    }

    public int SubKeyCount => _key.SubKeyCount;

    public int ValueCount => _key.ValueCount;

    /// <summary>
    /// With Unknown, RegistryKey works out the value kind from the runtime type of value.
    /// </summary>
    public void SetValue(string name, object value, RegistryValueKind kind = RegistryValueKind.Unknown)
    {
        _key.SetValue(name, value, kind);
    }

    public void DeleteValue(string name, bool throwOnMissingValue = true)
    {
        _key.DeleteValue(name, throwOnMissingValue);
    }

    public void DeleteSubKey(string path, bool throwOnMissingSubKey = true)
    {
        _key.DeleteSubKey(path, throwOnMissingSubKey);
    }

    public void DeleteSubKeyTree(string path, bool throwOnMissingSubKey = true)
    {
        _key.DeleteSubKeyTree(path, throwOnMissingSubKey);
    }

    public void Dispose()
    {
        // Keys that are not owned are left open for the code that passed them in.
        if (_ownsKey)
        {
            _key.Dispose();
        }
    }
}
