/*
 * What Inspect found in the live configuration: whether the connection is active and each part
 * configured, and the gateway address and key in use.
 */
namespace ClaudeGatewayConfigurator.Models;

public sealed record ConfigurationSnapshot(
    bool Activated,
    bool DesktopConfigured,
    bool CodeConfigured,
    bool DeveloperModeEnabled,
    bool FolderAccessEnabled,
    int WorkspaceFolderCount,
    string BaseUrl,
    string? ApiKey);
