/*
 * The outcome of restarting the desktop app: how many of its processes were closed, and whether it
 * was started from its executable or through the claude:// protocol.
 */
namespace ClaudeGatewayConfigurator.Models;

public sealed record DesktopRestartResult(int ClosedProcesses, bool LaunchedDirectly);
