/*
 * Reads and writes the desktop app's policies under HKLM\SOFTWARE\Policies\Claude. A missing key or
 * value reads as null; the registry's own access errors reach the caller.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ClaudeGatewayConfigurator.Services;

[SupportedOSPlatform("windows")]
public sealed class WindowsClaudePolicyStore : IClaudePolicyStore
{
    private const string PolicyKey = @"SOFTWARE\Policies\Claude";

    /// <summary>
    /// The cast gives null for a missing key, a missing value, or a value stored as anything other
    /// than a DWORD.
    /// </summary>
    public int? GetDword(string name) => Read(name) as int?;

    public void SetDword(string name, int? value) => Write(name, value, RegistryValueKind.DWord);

    public string? GetString(string name) => Read(name) as string;

    public void SetString(string name, string? value) => Write(name, value, RegistryValueKind.String);

    private static object? Read(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(PolicyKey);
        return key?.GetValue(name);
    }

    private static void Write(string name, object? value, RegistryValueKind kind)
    {
        // A null value deletes the value; if the policy key is absent there is nothing to delete,
        // and no key is created.
        if (value is null)
        {
            using var existing = Registry.LocalMachine.OpenSubKey(PolicyKey, writable: true);
            existing?.DeleteValue(name, throwOnMissingValue: false);
            return;
        }

        // CreateSubKey opens the key or creates it; either way it needs write access to HKLM, and
        // a denial reaches the caller.
        using var key = Registry.LocalMachine.CreateSubKey(PolicyKey);
        key.SetValue(name, value, kind);
    }
}
