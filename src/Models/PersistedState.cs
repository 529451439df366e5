/*
 * The record kept in the state file: the choices last applied, every file the app manages with its
 * backup and hash, and the values seen before and written by each apply, so that deactivation and
 * rollback can put back exactly what the user had.
 */
namespace ClaudeGatewayConfigurator.Models;

public sealed class PersistedState
{
    public bool Activated { get; set; }
    public DateTimeOffset? LastAppliedAt { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string DefaultModel { get; set; } = "auto";
    public bool ClaudeDesktopEnabled { get; set; }
    public bool DeveloperModeEnabled { get; set; }
    public bool ClaudeCodeEnabled { get; set; }
    public bool FolderAccessEnabled { get; set; }
    public List<string> WorkspaceFolders { get; set; } = [];

    public Dictionary<string, ManagedFileState> ManagedFiles { get; set; } = [];

    public Dictionary<string, string?> PreviousEnvironmentValues { get; set; } = [];
    public Dictionary<string, string> ManagedEnvironmentValues { get; set; } = [];
    public Dictionary<string, string> ManagedDesktopConfigEnvironmentValues { get; set; } = [];
    public Dictionary<string, string?> PreviousClaudeSettingsEnvironmentValues { get; set; } = [];
    public Dictionary<string, string> ManagedClaudeSettingsEnvironmentValues { get; set; } = [];
    public Dictionary<string, string?> PreviousIdeEnvironmentValues { get; set; } = [];
    public Dictionary<string, string> ManagedIdeEnvironmentValues { get; set; } = [];
    public Dictionary<string, int?> PreviousPolicyValues { get; set; } = [];
    public Dictionary<string, int> ManagedPolicyValues { get; set; } = [];
    public Dictionary<string, string?> PreviousPolicyStringValues { get; set; } = [];
    public Dictionary<string, string> ManagedPolicyStringValues { get; set; } = [];

    public bool CapturedAllowedWorkspaceFolders { get; set; }
    public string? PreviousAllowedWorkspaceFolders { get; set; }
    public bool CapturedDesktopLocalAppliedId { get; set; }
    public string? PreviousDesktopLocalAppliedId { get; set; }
    public bool CapturedDesktopDeploymentMode { get; set; }
    public string? PreviousDesktopDeploymentMode { get; set; }
    public string? ManagedClaudeConfigPrimaryApiKey { get; set; }
    public string? ManagedDefaultModel { get; set; }
    public string? CredentialsBackupPath { get; set; }
}
