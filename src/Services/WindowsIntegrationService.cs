/*
 * What the window asks of the Windows shell: restarting the desktop app, opening a folder in the
 * file manager and opening the gateway's web panel in the default browser.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

public sealed class WindowsIntegrationService
{
    private const string DashboardUrl = "https://gateway.example";

    /// <summary>
    /// The desktop app's install folder; the command-line tool's process has the same name but
    /// runs from elsewhere, so only processes started from here are closed.
    /// </summary>
    private static readonly string DesktopInstallFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AnthropicClaude");

    public async Task<DesktopRestartResult> RestartClaudeDesktopAsync()
    {
        var closed = 0;
        foreach (var process in Process.GetProcessesByName("claude"))
        {
            using (process)
            {
                if (!IsDesktopProcess(process))
                {
                    continue;
                }

                process.Kill();
                await process.WaitForExitAsync();
                closed++;
            }
        }

        var executable = Path.Combine(DesktopInstallFolder, "claude.exe");
        var launchedDirectly = File.Exists(executable);
        Open(launchedDirectly ? executable : "claude://");
        return new DesktopRestartResult(closed, launchedDirectly);
    }

    public void OpenFolder(string path)
    {
        Directory.CreateDirectory(path);
        Open(path);
    }

    public void OpenDashboard() => Open(DashboardUrl);

    private static bool IsDesktopProcess(Process process)
    {
        try
        {
            return process.MainModule?.FileName.StartsWith(
                DesktopInstallFolder + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase) == true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Another user's or an already finished process cannot be read: it is not ours to close.
            return false;
        }
    }

    private static void Open(string target)
    {
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
    }
}
