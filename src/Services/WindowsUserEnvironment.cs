/*
 * Keeps the user's persistent environment variables in HKCU\Environment and announces a change
 * with one WM_SETTINGCHANGE "Environment" broadcast, so programs started afterwards see it.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ClaudeGatewayConfigurator.Services;

[SupportedOSPlatform("windows")]
public sealed class WindowsUserEnvironment : IUserEnvironment
{
    private const string EnvironmentKey = "Environment";
    /// <summary>
    /// HWND_BROADCAST, so the message goes to every top-level window.
    /// </summary>
    private static readonly IntPtr HwndBroadcast = new(0xffff);
    private const uint WmSettingChange = 0x001A;
    private const uint SmtoAbortIfHung = 0x0002;

    public string? Get(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(EnvironmentKey);
        // GetValue expands %NAME% references in expandable values by default, and any non-string
        // value reads as null.
        return key?.GetValue(name) as string;
    }

    public void Set(string name, string? value)
    {
        // CreateSubKey also creates the Environment key when it is missing; a string passed to
        // SetValue is stored as a plain REG_SZ value.
        using var key = Registry.CurrentUser.CreateSubKey(EnvironmentKey);
        if (value is null)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(name, value);
        }
    }

    public void BroadcastChange()
    {
        // SMTO_ABORTIFHUNG skips windows that are not responding, and each window gets up to 5000
        // ms. The return value and reply are discarded, and the registry write stands whatever the
        // windows answer.
        SendMessageTimeout(HwndBroadcast, WmSettingChange, UIntPtr.Zero, EnvironmentKey, SmtoAbortIfHung, 5000, out _);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        uint msg,
        UIntPtr wParam,
        string lParam,
        uint flags,
        uint timeout,
        out UIntPtr result);
}
