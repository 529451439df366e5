/*
 * What the window's form asks the configuration service to apply: the gateway address and key,
 * the default model, which targets are on and the folders the desktop app may use.
 */
namespace ClaudeGatewayConfigurator.Models;

public sealed class GatewayConfiguration
{
    public string BaseUrl { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string DefaultModel { get; set; } = "auto";
    public bool ClaudeDesktopEnabled { get; set; }
    public bool DeveloperModeEnabled { get; set; }
    public bool ClaudeCodeEnabled { get; set; }
    public bool FolderAccessEnabled { get; set; }
    public List<string> WorkspaceFolders { get; set; } = [];
}
