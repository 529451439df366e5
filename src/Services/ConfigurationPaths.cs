/*
 * Where every file the app reads or writes lives, built from the user profile, roaming and local
 * application data folders. CreateDefault takes them from the running user; tests pass their own.
 */
using System.IO;

namespace ClaudeGatewayConfigurator.Services;

public sealed class ConfigurationPaths
{
    /// <summary>
    /// Each path is only combined from the three folders given; nothing on disk is created or
    /// checked here, so any of them may name a file or folder that does not exist yet.
    /// </summary>
    public ConfigurationPaths(string userProfile, string roamingAppData, string localAppData)
    {
        // The state file and the backups sit together in the app's own folder under local
        // application data, apart from every file the app manages.
        var appFolder = Path.Combine(localAppData, "ClaudeGatewayConfigurator");
        var configLibrary = Path.Combine(localAppData, "Claude-3p", "configLibrary");
        StateFile = Path.Combine(appFolder, "state.json");
        BackupRoot = Path.Combine(appFolder, "backups");
        ClaudeSettings = Path.Combine(userProfile, ".claude", "settings.json");
        ClaudeConfig = Path.Combine(userProfile, ".claude.json");
        ClaudeCredentials = Path.Combine(userProfile, ".claude", ".credentials.json");
        VsCodeSettings = Path.Combine(roamingAppData, "Code", "User", "settings.json");
        // This file and DesktopDeploymentConfigPath share the name claude_desktop_config.json, but
        // this one is under roaming and that one under local application data, so they are two
        // separate files.
        ClaudeDesktopConfig = Path.Combine(roamingAppData, "Claude", "claude_desktop_config.json");
        DesktopLocalMetadataPath = Path.Combine(configLibrary, "_meta.json");
        // The profile file is named after the managed profile id, so its name without ".json" is
        // the id that the desktop metadata's appliedId must point to.
        DesktopLocalProfilePath = Path.Combine(
            configLibrary,
            ClaudeConfigurationService.ManagedDesktopProfileId + ".json");
        DesktopDeploymentConfigPath = Path.Combine(localAppData, "Claude", "claude_desktop_config.json");
    }

    public string StateFile { get; }
    public string BackupRoot { get; }
    public string ClaudeSettings { get; }
    public string ClaudeConfig { get; }
    public string ClaudeCredentials { get; }
    public string VsCodeSettings { get; }
    public string ClaudeDesktopConfig { get; }
    public string DesktopLocalMetadataPath { get; }
    public string DesktopLocalProfilePath { get; }
    public string DesktopDeploymentConfigPath { get; }

    /// <summary>
    /// Takes the three folders from the running user's account, so the state file, backups and
    /// every target path belong to that user.
    /// </summary>
    public static ConfigurationPaths CreateDefault() => new(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
}
