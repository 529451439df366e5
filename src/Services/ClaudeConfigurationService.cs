/*
 * Points a desktop app, a command-line tool and an editor extension at a gateway by editing their
 * JSON settings, and undoes those edits again. ApplyAsync loads the persisted state and first
 * undoes earlier managed edits for the parts being switched off. It then writes the desktop
 * profile files and the tool and editor settings. Each written file passes through
 * RegisterManagedFile, which keeps one backup of the original, and SaveManagedJson, which records
 * a SHA-256 of what was written and saves state at once. DeactivateAsync and the rollback after a
 * failed apply walk those records: a file whose hash still matches is swapped back for its backup
 * or deleted, and a file changed since is cleaned key by key. Inspect reads the files, the user
 * environment and the policy store without writing anything.
 */
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

public sealed class ClaudeConfigurationService
{
    /// <summary>
    /// The three connection names (base URL, auth token, API key) that the larger arrays below
    /// start from through collection-expression spreads, so a name added here joins every one of
    /// them.
    /// </summary>
    private static readonly string[] ManagedConnectionEnvironmentNames =
    [
        "ANTHROPIC_BASE_URL",
        "ANTHROPIC_AUTH_TOKEN",
        "ANTHROPIC_API_KEY"
    ];

    /// <summary>
    /// User-environment names that RestoreDesktopEnvironment and RemoveLegacyDesktopEnvironment
    /// walk. Both loops skip the custom-headers entry, because only its x-api-key line is managed
    /// and it is edited line by line.
    /// </summary>
    private static readonly string[] ManagedDesktopEnvironmentNames =
    [
        .. ManagedConnectionEnvironmentNames,
        "ANTHROPIC_CUSTOM_HEADERS"
    ];

    /// <summary>
    /// Names that CleanDesktopConfiguration removes from the desktop config file's env object. The
    /// custom-headers entry is again skipped in the loop and handled separately.
    /// </summary>
    private static readonly string[] ManagedDesktopConfigEnvironmentNames =
    [
        .. ManagedDesktopEnvironmentNames,
        "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC"
    ];

    /// <summary>
    /// The ten env keys whose earlier values UpdateClaudeSettings captures before writing and which
    /// CleanClaudeSettings walks when cleaning. An env key written there but left out of this list
    /// would stay in a changed file after cleanup.
    /// </summary>
    private static readonly string[] ManagedClaudeSettingsEnvironmentNames =
    [
        .. ManagedConnectionEnvironmentNames,
        "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC",
        "CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY",
        "CLAUDE_CODE_DISABLE_EXPERIMENTAL_BETAS",
        "ANTHROPIC_DEFAULT_OPUS_MODEL",
        "ANTHROPIC_DEFAULT_SONNET_MODEL",
        "ANTHROPIC_DEFAULT_HAIKU_MODEL",
        "ANTHROPIC_SMALL_FAST_MODEL"
    ];

    /// <summary>
    /// Boolean flags written into the desktop profile and removed by CleanDesktopLocalProfile.
    /// RestorePolicies walks the same names as DWORD values in the policy store.
    /// </summary>
    private static readonly string[] DeveloperPolicyNames =
    [
        "isLocalDevMcpEnabled",
        "isClaudeCodeForDesktopEnabled",
        "isDesktopExtensionEnabled",
        "isDesktopExtensionDirectoryEnabled"
    ];

    /// <summary>
    /// Gateway connection keys of the desktop profile. IsDesktopPolicyConfigured reads the same
    /// names from the policy store, CleanDesktopLocalProfile strips them from the profile, and
    /// RestorePolicies puts back their recorded policy values.
    /// </summary>
    private static readonly string[] GatewayPolicyStringNames =
    [
        "inferenceProvider",
        "inferenceGatewayBaseUrl",
        "inferenceCredentialKind",
        "inferenceGatewayApiKey",
        "inferenceGatewayAuthScheme"
    ];

    /// <summary>
    /// Identifies this app's entry in the desktop metadata file. It is written both as an entry id
    /// and as appliedId, and cleanup finds its own entry only by a case-insensitive comparison with
    /// this value, so changing it would leave entries written earlier behind.
    /// </summary>
    internal const string ManagedDesktopProfileId = "3d675f4e-750f-4d17-b54d-5c7a5e7a1007";

    /// <summary>
    /// Case-insensitive set of the four editor variable names this app owns: the three connection
    /// names plus model discovery. UpdateIdeSettings drops existing entries with these names before
    /// appending its own, and the user's earlier values are captured for exactly these names.
    /// </summary>
    private static readonly HashSet<string> IdeEnvironmentNames = new(
        ManagedConnectionEnvironmentNames.Append("CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY"),
        StringComparer.OrdinalIgnoreCase);

    private readonly ConfigurationPaths _paths;
    private readonly IUserEnvironment _environment;
    private readonly IClaudePolicyStore _policies;
    /// <summary>
    /// Reads and writes PersistedState in the state file. Each public method loads a fresh copy,
    /// and the write paths save it after every registered file so backup records reach disk before
    /// later steps can fail.
    /// </summary>
    private readonly StateRepository _states;

    public ClaudeConfigurationService(
        ConfigurationPaths paths,
        IUserEnvironment environment,
        IClaudePolicyStore policies)
    {
        _paths = paths;
        _environment = environment;
        _policies = policies;
        _states = new StateRepository(paths.StateFile);
    }

    public PersistedState LoadState()
    {
        // Returns the stored record as it is, without checking the files it describes.
        return _states.Load();
    }

    public ConfigurationSnapshot Inspect()
    {
        // Only reads. The file readers below turn a missing or unreadable file into nulls or
        // false, so a damaged file lowers what is reported instead of failing the call; policy
        // reads swallow only access-denied errors.
        var state = _states.Load();
        var claudeSettings = ReadClaudeSettingsConnection();
        var desktopLocal = ReadDesktopLocalConnection();
        var environmentBaseUrl = _environment.Get("ANTHROPIC_BASE_URL");
        var environmentApiKey = ReadCustomHeader(
            _environment.Get("ANTHROPIC_CUSTOM_HEADERS"),
            "x-api-key");
        var environmentToken = _environment.Get("ANTHROPIC_AUTH_TOKEN") ?? _environment.Get("ANTHROPIC_API_KEY");
        var desktopConfig = ReadDesktopConfigConnection();
        // Precedence: active desktop profile, then the tool settings env, then the user
        // environment, then the last applied URL in state. If none of the files holds a URL, the
        // snapshot still shows the URL from state even though nothing is configured.
        var currentBaseUrl = desktopLocal.BaseUrl
            ?? claudeSettings.BaseUrl
            ?? environmentBaseUrl
            ?? state.BaseUrl;
        // The x-api-key header from the user environment is tried before the token variables, and
        // the desktop config file comes last. For example, with no profile or settings file and a
        // header line "x-api-key: K", the result is K.
        var currentApiKey = desktopLocal.ApiKey
            ?? claudeSettings.ApiKey
            ?? environmentApiKey
            ?? environmentToken
            ?? desktopConfig.ApiKey;
        // Either store counts. Both checks compare against state.BaseUrl, the last applied URL,
        // not the URL read above, so a gateway set up by hand with another URL is reported as not
        // configured.
        var isDesktopConfigured = IsDesktopPolicyConfigured(state.BaseUrl)
            || IsDesktopLocalConfigured(state.BaseUrl);
        // The tool and the editor extension must both match. Without an editor settings directory
        // there is nothing of the editor to check, so the tool alone decides.
        var isCodeConfigured = IsClaudeSettingsConfigured(state.BaseUrl)
            && IsIdeSettingsConfigured(state.BaseUrl);
        // && binds tighter than ||, so this reads as: profile flag OR (both policy DWORDs equal
        // 1). A policy read denied by access rights gives null, which never equals 1.
        var isDeveloperConfigured = desktopLocal.DeveloperModeEnabled
            || ReadPolicyDword("isLocalDevMcpEnabled") == 1
                && ReadPolicyDword("isClaudeCodeForDesktopEnabled") == 1;
        var isFolderConfigured = desktopLocal.FolderAccessEnabled
            || !string.IsNullOrWhiteSpace(ReadPolicyString("allowedWorkspaceFolders"));

        // A part that is switched off in state does not block activation. For example, Activated
        // true with desktop disabled and code enabled and configured gives true, whatever the
        // desktop checks return.
        return new ConfigurationSnapshot(
            state.Activated && (!state.ClaudeDesktopEnabled || isDesktopConfigured)
                && (!state.ClaudeCodeEnabled || isCodeConfigured),
            isDesktopConfigured,
            isCodeConfigured,
            isDeveloperConfigured,
            isFolderConfigured,
            state.WorkspaceFolders.Count,
            currentBaseUrl,
            currentApiKey);
    }

    public Task ApplyAsync(GatewayConfiguration configuration)
    {
        // Runs synchronously and returns a completed task. Both the URL and the key are checked
        // before the try block, so invalid input throws before any file is touched and before any
        // rollback runs.
        var baseUrl = GatewayApiClient.NormalizeBaseUrl(configuration.BaseUrl);
        var apiKey = ValidateApiKey(configuration.ApiKey);

        var state = _states.Load();
        var previousBaseUrl = state.BaseUrl;
        // Read before anything changes, so cleanup of the tool config file can remove a
        // primaryApiKey equal to the key now in use. The token variable wins over the API key
        // variable, and the settings file is the last fallback.
        var currentToken = _environment.Get("ANTHROPIC_AUTH_TOKEN")
            ?? _environment.Get("ANTHROPIC_API_KEY")
            ?? ReadClaudeSettingsConnection().ApiKey;

        try
        {
            // Both branches undo the environment, desktop config file and policy records left in
            // state. Only when desktop is off are the local profile files restored too; when it is
            // on they are rewritten below, and RegisterManagedFile keeps the first original backup
            // across re-applies.
            if (!configuration.ClaudeDesktopEnabled)
            {
                RestoreLegacyDesktopState(state, previousBaseUrl);
                RestoreDesktopLocalConfiguration(state);
            }
            else
            {
                RestoreLegacyDesktopState(state, previousBaseUrl);
            }

            // Tool off: all three of its files and the credentials are restored and every record
            // is cleared. Tool on: only the config file and credentials are restored, because the
            // settings and editor files are rewritten below, where values captured by earlier
            // applies are kept.
            if (!configuration.ClaudeCodeEnabled)
            {
                RestoreClaudeCodeConfiguration(state, currentToken);
            }
            else
            {
                RestoreLegacyClaudeCodeState(state, currentToken);
            }

            // These assignments come after the restores above, which rely on the earlier records
            // and on previousBaseUrl. They must come before the writes below, which read
            // DefaultModel, DeveloperModeEnabled, FolderAccessEnabled and WorkspaceFolders from
            // state.
            state.BaseUrl = baseUrl;
            state.DefaultModel = string.IsNullOrWhiteSpace(configuration.DefaultModel)
                ? "auto"
                : configuration.DefaultModel.Trim();
            state.ClaudeDesktopEnabled = configuration.ClaudeDesktopEnabled;
            state.DeveloperModeEnabled = configuration.DeveloperModeEnabled;
            state.ClaudeCodeEnabled = configuration.ClaudeCodeEnabled;
            state.FolderAccessEnabled = configuration.FolderAccessEnabled;
            // Folders that no longer exist are dropped, and duplicates that differ only in case
            // collapse to the first spelling. For example, "C:\A", "c:\a" and a missing folder
            // become just "C:\A".
            state.WorkspaceFolders = configuration.WorkspaceFolders
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (configuration.ClaudeDesktopEnabled)
            {
                ApplyDesktopLocalConfiguration(state, baseUrl, apiKey);
            }

            if (configuration.ClaudeCodeEnabled)
            {
                UpdateClaudeSettings(state, baseUrl, apiKey);
                UpdateIdeSettings(state, _paths.VsCodeSettings, baseUrl, apiKey);
            }

            _environment.BroadcastChange();

            // Activated is set only after every write has succeeded. If a step above throws, the
            // state file still holds the ManagedFiles records and hashes saved along the way, and
            // the catch uses them to roll back.
            state.Activated = true;
            state.LastAppliedAt = DateTimeOffset.Now;
            _states.Save(state);
            return Task.CompletedTask;
        }
        catch
        {
            // Rolls back with the in-memory state, which includes files registered during this
            // attempt. The bare throw then rethrows the original exception with its stack trace.
            RollBackFailedApply(state, currentToken);
            throw;
        }
    }

    /// <summary>
    /// Restores every part, whatever the enabled flags say. RestoreOrCleanManagedFile ignores paths
    /// that were never registered, so parts never applied cost nothing. Unlike the rollback, an
    /// exception here stops the remaining steps.
    /// </summary>
    public Task DeactivateAsync()
    {
        var state = _states.Load();
        // Read before the files are restored, because CleanClaudeConfig falls back to this key
        // when no managed primaryApiKey is recorded.
        var currentKey = _environment.Get("ANTHROPIC_AUTH_TOKEN")
            ?? _environment.Get("ANTHROPIC_API_KEY")
            ?? ReadClaudeSettingsConnection().ApiKey;
        // Without this guard RestoreDesktopEnvironment would take its other branch and clear the
        // connection variables whenever the user environment's base URL matches state.BaseUrl.
        if (state.PreviousEnvironmentValues.Count > 0 || state.ManagedEnvironmentValues.Count > 0)
        {
            RestoreDesktopEnvironment(state, state.BaseUrl);
        }
        RestoreDesktopConfiguration(state);
        RestoreDesktopLocalConfiguration(state);
        RestoreClaudeCodeConfiguration(state, currentKey);
        RestorePolicies(state);
        _environment.BroadcastChange();
        // Only Activated changes. BaseUrl and the part flags remain in state, so Inspect can still
        // fall back to the stored URL and the next apply starts from the same choices.
        state.Activated = false;
        state.LastAppliedAt = DateTimeOffset.Now;
        _states.Save(state);
        return Task.CompletedTask;
    }

    private void RollBackFailedApply(PersistedState state, string? currentKey)
    {
        // Guarded like RestoreLegacyDesktopState: with no environment records this apply wrote no
        // variable, so the user's own connection variables are left alone.
        if (state.PreviousEnvironmentValues.Count > 0 || state.ManagedEnvironmentValues.Count > 0)
        {
            TryRollback(() => RestoreDesktopEnvironment(state, state.BaseUrl));
        }
        TryRollback(() => RestoreDesktopConfiguration(state));
        TryRollback(() => RestoreDesktopLocalConfiguration(state));
        TryRollback(() => RestoreClaudeCodeConfiguration(state, currentKey));
        TryRollback(() => RestorePolicies(state));
        state.Activated = false;
        state.LastAppliedAt = DateTimeOffset.Now;
        // Every step is wrapped on its own, so one failed restore does not stop the later ones or
        // replace the exception that triggered the rollback.
        TryRollback(() => _states.Save(state));
    }

    private static void TryRollback(Action action)
    {
        // Catches every exception type, including those not related to file access.
        try
        {
            action();
        }
        catch
        {
            // Preserve the original apply failure.
        }
    }

    /// <summary>
    /// Folder where original and per-update copies of managed files are written.
    /// </summary>
    public string BackupRoot => _paths.BackupRoot;

    /// <summary>
    /// Compares URLs ignoring trailing slashes and case, so "X/" and "x" match. A non-blank auth
    /// token is also required. A value that is not a JSON string makes GetValue throw, which the
    /// catch turns into false.
    /// </summary>
    private bool IsClaudeSettingsConfigured(string expectedBaseUrl)
    {
        try
        {
            var root = LoadObject(_paths.ClaudeSettings);
            if (root["env"] is not JsonObject env)
            {
                return false;
            }

            return string.Equals(
                       env["ANTHROPIC_BASE_URL"]?.GetValue<string>()?.TrimEnd('/'),
                       expectedBaseUrl.TrimEnd('/'),
                       StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrWhiteSpace(env["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Matches what UpdateIdeSettings writes: the same base URL, a non-blank auth token, and no API
    /// key entry or a blank one. A missing settings directory counts as configured, since
    /// UpdateIdeSettings skips the editor then.
    /// </summary>
    private bool IsIdeSettingsConfigured(string expectedBaseUrl)
    {
        if (!Directory.Exists(Path.GetDirectoryName(_paths.VsCodeSettings)))
        {
            return true;
        }

        try
        {
            var root = LoadObject(_paths.VsCodeSettings);
            if (root["claudeCode.environmentVariables"] is not JsonArray variables)
            {
                return false;
            }

            // Returns the value of the first object entry whose name matches case-insensitively.
            // Non-object entries are skipped and later duplicates are ignored.
            string? GetEnvironmentValue(string name)
            {
                return variables.OfType<JsonObject>()
                    .FirstOrDefault(item => string.Equals(
                        item["name"]?.GetValue<string>(),
                        name,
                        StringComparison.OrdinalIgnoreCase))?["value"]?.GetValue<string>();
            }

            return string.Equals(
                       GetEnvironmentValue("ANTHROPIC_BASE_URL")?.TrimEnd('/'),
                       expectedBaseUrl.TrimEnd('/'),
                       StringComparison.OrdinalIgnoreCase)
                   && !string.IsNullOrWhiteSpace(GetEnvironmentValue("ANTHROPIC_AUTH_TOKEN"))
                   && string.IsNullOrWhiteSpace(
                       GetEnvironmentValue("ANTHROPIC_API_KEY")
                           ?.Trim());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Yields (null, null) when the file is missing, has no env object, or holds a non-string
    /// value. The auth token is preferred over the API key.
    /// </summary>
    private (string? BaseUrl, string? ApiKey) ReadClaudeSettingsConnection()
    {
        try
        {
            var root = LoadObject(_paths.ClaudeSettings);

            if (root["env"] is not JsonObject env)
            {
                return (null, null);
            }

            var baseUrl = env["ANTHROPIC_BASE_URL"]?.GetValue<string>();
            var apiKey = env["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>()
                ?? env["ANTHROPIC_API_KEY"]?.GetValue<string>();
            return (baseUrl, apiKey);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// The key is taken from the x-api-key line of the custom headers first, then from the token
    /// variables, matching the order in which the desktop config file is read elsewhere.
    /// </summary>
    private (string? BaseUrl, string? ApiKey) ReadDesktopConfigConnection()
    {
        try
        {
            var root = LoadObject(_paths.ClaudeDesktopConfig);
            if (root["env"] is not JsonObject env)
            {
                return (null, null);
            }

            var apiKey = ReadCustomHeader(env["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>(), "x-api-key")
                ?? env["ANTHROPIC_AUTH_TOKEN"]?.GetValue<string>()
                ?? env["ANTHROPIC_API_KEY"]?.GetValue<string>();
            return (env["ANTHROPIC_BASE_URL"]?.GetValue<string>(), apiKey);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Reports whichever profile the metadata's appliedId selects, this app's or one of the user's.
    /// The profile file is named after that id and sits beside the metadata file. Any failure
    /// yields an all-empty result with false flags.
    /// </summary>
    private DesktopLocalConnection ReadDesktopLocalConnection()
    {
        try
        {
            var appliedId = LoadObject(_paths.DesktopLocalMetadataPath)["appliedId"]?.GetValue<string>();
            // The "D" format accepts only the hyphenated 36-character form, so a missing or
            // differently formatted id counts as no profile.
            if (!Guid.TryParseExact(appliedId, "D", out _))
            {
                return new DesktopLocalConnection(null, null, null, null, null, false, false, false);
            }

            var profilePath = Path.Combine(
                Path.GetDirectoryName(_paths.DesktopLocalMetadataPath)!,
                appliedId + ".json");
            var profile = LoadObject(profilePath);
            var deployment = LoadObject(_paths.DesktopDeploymentConfigPath);
            // Both flags must be JSON booleans set to true. A string "true" fails TryGetJsonValue
            // and counts as off.
            var developerModeEnabled = TryGetJsonValue<bool>(
                    profile["isLocalDevMcpEnabled"], out var localMcpEnabled)
                && localMcpEnabled
                && TryGetJsonValue<bool>(
                    profile["isClaudeCodeForDesktopEnabled"], out var desktopCodeEnabled)
                && desktopCodeEnabled;
            // An empty array counts as no folder access.
            var folderAccessEnabled = profile["allowedWorkspaceFolders"] is JsonArray folders
                && folders.Count > 0;
            return new DesktopLocalConnection(
                profile["inferenceProvider"]?.GetValue<string>(),
                profile["inferenceGatewayBaseUrl"]?.GetValue<string>(),
                profile["inferenceGatewayApiKey"]?.GetValue<string>(),
                profile["inferenceCredentialKind"]?.GetValue<string>(),
                profile["inferenceGatewayAuthScheme"]?.GetValue<string>(),
                string.Equals(deployment["deploymentMode"]?.GetValue<string>(), "3p", StringComparison.OrdinalIgnoreCase),
                developerModeEnabled,
                folderAccessEnabled);
        }
        catch
        {
            return new DesktopLocalConnection(null, null, null, null, null, false, false, false);
        }
    }

    private bool IsDesktopLocalConfigured(string expectedBaseUrl)
    {
        var connection = ReadDesktopLocalConnection();
        // Requires exactly the six values ApplyDesktopLocalConfiguration writes. The URL match
        // ignores case and trailing slashes, and the API key only has to be non-blank.
        return connection.DeploymentModeEnabled
               && string.Equals(connection.Provider, "gateway", StringComparison.OrdinalIgnoreCase)
               && string.Equals(connection.CredentialKind, "static", StringComparison.OrdinalIgnoreCase)
               && string.Equals(connection.BaseUrl?.TrimEnd('/'), expectedBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(connection.ApiKey)
               && string.Equals(connection.AuthScheme, "bearer", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsDesktopPolicyConfigured(string expectedBaseUrl)
    {
        // Every read here can be null when access is denied, and null never equals the expected
        // text, so a denied store reports not configured.
        return string.Equals(ReadPolicyString("inferenceProvider"), "gateway", StringComparison.OrdinalIgnoreCase)
               && string.Equals(ReadPolicyString("inferenceCredentialKind"), "static", StringComparison.OrdinalIgnoreCase)
               && string.Equals(ReadPolicyString("inferenceGatewayAuthScheme"), "bearer", StringComparison.OrdinalIgnoreCase)
               && string.Equals(
                   ReadPolicyString("inferenceGatewayBaseUrl")?.TrimEnd('/'),
                   expectedBaseUrl.TrimEnd('/'),
                   StringComparison.OrdinalIgnoreCase)
               && !string.IsNullOrWhiteSpace(ReadPolicyString("inferenceGatewayApiKey"));
    }

    private int? ReadPolicyDword(string name)
    {
        try
        {
            // Only access-denied errors become null. Other exceptions reach the caller, Inspect or
            // RestorePolicies.
            return _policies.GetDword(name);
        }
        catch (Exception ex) when (IsPolicyAccessDenied(ex))
        {
            // Deactivation/inspection only needs best-effort readable policy
            // state.
            return null;
        }
    }

    private string? ReadPolicyString(string name)
    {
        try
        {
            return _policies.GetString(name);
        }
        catch (Exception ex) when (IsPolicyAccessDenied(ex))
        {
            return null;
        }
    }

    private static bool IsPolicyAccessDenied(Exception ex)
    {
        // Both types are treated as "cannot read or write this policy", not as a failure.
        return ex is UnauthorizedAccessException or System.Security.SecurityException;
    }

    private void ApplyDesktopEnvironment(PersistedState state, string baseUrl, string apiKey)
    {
        SetManagedEnvironmentValue(state, "ANTHROPIC_BASE_URL", baseUrl);
        SetManagedEnvironmentValue(state, "ANTHROPIC_AUTH_TOKEN", apiKey);
        SetManagedEnvironmentValue(state, "ANTHROPIC_API_KEY", apiKey);
        SetManagedEnvironmentValue(
            state,
            "ANTHROPIC_CUSTOM_HEADERS",
            UpsertCustomHeader(_environment.Get("ANTHROPIC_CUSTOM_HEADERS"), "x-api-key", apiKey));
    }

    private void SetManagedEnvironmentValue(PersistedState state, string name, string value)
    {
        if (!state.PreviousEnvironmentValues.ContainsKey(name))
        {
            state.PreviousEnvironmentValues[name] = _environment.Get(name);
        }

        state.ManagedEnvironmentValues[name] = value;
        _environment.Set(name, value);
    }

    private void RestoreDesktopEnvironment(PersistedState state, string? managedBaseUrl)
    {
        // Only restore these when legacy state exists. Newer state files use the
        // configuration files and leave the user's environment variables untouched.
        if (state.PreviousEnvironmentValues.Count == 0 && state.ManagedEnvironmentValues.Count == 0)
        {
            RemoveLegacyDesktopEnvironment(managedBaseUrl);
            return;
        }

        // Each variable is reset to its captured value only while it still exactly equals what was
        // written, so a value the user set since is left alone. The captured value may be null
        // when the variable was absent, and it is passed on as is.
        foreach (var name in ManagedDesktopEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
        {
            state.ManagedEnvironmentValues.TryGetValue(name, out var managedValue);
            state.PreviousEnvironmentValues.TryGetValue(name, out var previousValue);
            if (managedValue is not null
                && string.Equals(_environment.Get(name), managedValue, StringComparison.Ordinal))
            {
                _environment.Set(name, previousValue);
            }
        }

        // The records are cleared afterwards, so a second call takes the first branch of this
        // method.
        RestoreCustomHeadersEnvironment(state);
        state.PreviousEnvironmentValues.Clear();
        state.ManagedEnvironmentValues.Clear();
    }

    /// <summary>
    /// If the whole header value is unchanged, it is replaced by the captured value. Otherwise only
    /// the x-api-key line is touched. For example, with the managed value "A: 1", "x-api-key: K"
    /// and the user having added "B: 2", the lines A and B are kept and the key line becomes the
    /// captured key P, or is dropped when none was captured.
    /// </summary>
    private void RestoreCustomHeadersEnvironment(PersistedState state)
    {
        state.ManagedEnvironmentValues.TryGetValue("ANTHROPIC_CUSTOM_HEADERS", out var managedValue);
        state.PreviousEnvironmentValues.TryGetValue("ANTHROPIC_CUSTOM_HEADERS", out var previousValue);
        var currentValue = _environment.Get("ANTHROPIC_CUSTOM_HEADERS");
        if (managedValue is not null && string.Equals(currentValue, managedValue, StringComparison.Ordinal))
        {
            _environment.Set("ANTHROPIC_CUSTOM_HEADERS", previousValue);
            return;
        }

        // Only remove the exact x-api-key value managed by this app. Preserve
        // any unrelated headers and any newer x-api-key chosen by the user.
        var currentKey = ReadCustomHeader(currentValue, "x-api-key");
        var managedKey = ReadCustomHeader(managedValue, "x-api-key");
        if (currentKey is null || managedKey is null
            || !string.Equals(currentKey, managedKey, StringComparison.Ordinal))
        {
            return;
        }

        var cleaned = RemoveCustomHeader(currentValue, "x-api-key");
        var previousKey = ReadCustomHeader(previousValue, "x-api-key");
        if (!string.IsNullOrWhiteSpace(previousKey))
        {
            cleaned = UpsertCustomHeader(cleaned, "x-api-key", previousKey);
        }

        _environment.Set("ANTHROPIC_CUSTOM_HEADERS", cleaned);
    }

    private void RemoveLegacyDesktopEnvironment(string? managedBaseUrl)
    {
        // Acts only when the user environment still points at the managed URL, compared ignoring
        // case and trailing slashes. It then clears the three connection variables and strips the
        // x-api-key line while keeping other header lines.
        var currentBaseUrl = _environment.Get("ANTHROPIC_BASE_URL");
        if (!string.Equals(
                currentBaseUrl?.TrimEnd('/'),
                managedBaseUrl!.TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (var name in ManagedDesktopEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
        {
            _environment.Set(name, null);
        }

        _environment.Set(
            "ANTHROPIC_CUSTOM_HEADERS",
            RemoveCustomHeader(_environment.Get("ANTHROPIC_CUSTOM_HEADERS"), "x-api-key"));
    }

    /// <summary>
    /// Replaces any line with the same header name, whatever its case, and appends the new line
    /// last. For example, "Foo: 1" plus "X-Api-Key: old" becomes "Foo: 1" plus "x-api-key: new",
    /// joined with the platform newline.
    /// </summary>
    private static string UpsertCustomHeader(string? current, string name, string value)
    {
        var headers = ParseCustomHeaderLines(current)
            .Where(line => !HeaderNameEquals(line, name))
            .ToList();
        headers.Add($"{name}: {value}");
        return string.Join(Environment.NewLine, headers);
    }

    /// <summary>
    /// Returns null instead of an empty string when no lines remain, so callers can remove the
    /// variable or key entirely.
    /// </summary>
    private static string? RemoveCustomHeader(string? current, string name)
    {
        var headers = ParseCustomHeaderLines(current)
            .Where(line => !HeaderNameEquals(line, name))
            .ToArray();
        return headers.Length == 0 ? null : string.Join(Environment.NewLine, headers);
    }

    /// <summary>
    /// Returns the first non-blank value whose trimmed name matches case-insensitively. "x-api-key:
    /// abc " yields "abc". A line whose value is empty is skipped and the search continues.
    /// </summary>
    private static string? ReadCustomHeader(string? current, string name)
    {
        foreach (var line in ParseCustomHeaderLines(current))
        {
            var index = line.IndexOf(':');
            if (index <= 0 || !line[..index].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = line[(index + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>
    /// Splits on CR and LF separately with empty entries removed, so CRLF text gives no blank
    /// lines. Lines without a colon are dropped here, so Upsert and Remove do not carry them into
    /// the rewritten value.
    /// </summary>
    private static IEnumerable<string> ParseCustomHeaderLines(string? current)
    {
        return (current ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => line.Contains(':'));
    }

    private static bool HeaderNameEquals(string line, string name)
    {
        var index = line.IndexOf(':');
        // The name is the trimmed text before the first colon. A line starting with a colon has
        // index 0 and matches nothing.
        return index > 0 && line[..index].Trim().Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The files are restored first, because their cleanup callbacks match against the managed and
    /// previous records; only then are the records cleared.
    /// </summary>
    private void RestoreClaudeCodeConfiguration(PersistedState state, string? currentKey)
    {
        RestoreOrCleanManagedFile(state, _paths.ClaudeSettings, () => CleanClaudeSettings(state));
        RestoreOrCleanManagedFile(state, _paths.ClaudeConfig, () => CleanClaudeConfig(state, currentKey));
        RestoreOrCleanManagedFile(state, _paths.VsCodeSettings, () => CleanIdeSettings(state, _paths.VsCodeSettings));
        RestoreOAuthCredentials(state);
        state.ManagedClaudeSettingsEnvironmentValues.Clear();
        state.PreviousClaudeSettingsEnvironmentValues.Clear();
        state.ManagedIdeEnvironmentValues.Clear();
        state.PreviousIdeEnvironmentValues.Clear();
        state.ManagedClaudeConfigPrimaryApiKey = null;
        state.ManagedDefaultModel = null;
    }

    private void RestoreDesktopConfiguration(PersistedState state)
    {
        // The record is cleared after the file, since CleanDesktopConfiguration needs it to
        // recognise managed values.
        RestoreOrCleanManagedFile(state, _paths.ClaudeDesktopConfig, () => CleanDesktopConfiguration(state));
        state.ManagedDesktopConfigEnvironmentValues.Clear();
    }

    private void RestoreLegacyDesktopState(PersistedState state, string? managedBaseUrl)
    {
        // Each part runs only when records for it exist. With no environment records nothing is
        // cleared, so this path never reaches RemoveLegacyDesktopEnvironment.
        if (state.PreviousEnvironmentValues.Count > 0 || state.ManagedEnvironmentValues.Count > 0)
        {
            RestoreDesktopEnvironment(state, managedBaseUrl);
        }

        if (state.ManagedFiles.ContainsKey(_paths.ClaudeDesktopConfig))
        {
            RestoreDesktopConfiguration(state);
        }

        if (state.PreviousPolicyValues.Count > 0
            || state.ManagedPolicyValues.Count > 0
            || state.PreviousPolicyStringValues.Count > 0
            || state.ManagedPolicyStringValues.Count > 0
            || state.CapturedAllowedWorkspaceFolders)
        {
            RestorePolicies(state);
        }
    }

    private void RestoreLegacyClaudeCodeState(PersistedState state, string? currentKey)
    {
        // Restored only when it was registered earlier. Apply no longer writes this file, so the
        // file stays unregistered after this call.
        if (state.ManagedFiles.ContainsKey(_paths.ClaudeConfig))
        {
            RestoreOrCleanManagedFile(state, _paths.ClaudeConfig, () => CleanClaudeConfig(state, currentKey));
        }

        RestoreOAuthCredentials(state);
        state.ManagedClaudeConfigPrimaryApiKey = null;
    }

    private void ApplyDesktopLocalConfiguration(PersistedState state, string baseUrl, string apiKey)
    {
        // All three files are registered before anything is written, so their original copies
        // exist and are recorded in the saved state even if a later write fails.
        RegisterManagedFile(state, _paths.DesktopLocalProfilePath);
        RegisterManagedFile(state, _paths.DesktopLocalMetadataPath);
        RegisterManagedFile(state, _paths.DesktopDeploymentConfigPath);

        var metadata = LoadObject(_paths.DesktopLocalMetadataPath);
        // Captured only on the first apply. A re-apply would otherwise record this app's own id as
        // the user's previous choice.
        if (!state.CapturedDesktopLocalAppliedId)
        {
            state.PreviousDesktopLocalAppliedId = metadata["appliedId"]?.GetValue<string>();
            state.CapturedDesktopLocalAppliedId = true;
        }

        // Only the listed keys are set, and other keys in the profile are kept. Both developer
        // flags follow DeveloperModeEnabled.
        var profile = LoadObject(_paths.DesktopLocalProfilePath);
        profile["inferenceProvider"] = "gateway";
        profile["inferenceGatewayBaseUrl"] = baseUrl;
        profile["inferenceCredentialKind"] = "static";
        profile["inferenceGatewayApiKey"] = apiKey;
        profile["inferenceGatewayAuthScheme"] = "bearer";
        profile["isLocalDevMcpEnabled"] = state.DeveloperModeEnabled;
        profile["isClaudeCodeForDesktopEnabled"] = state.DeveloperModeEnabled;
        profile["isDesktopExtensionEnabled"] = true;
        profile["isDesktopExtensionDirectoryEnabled"] = true;
        // The folder list is written only when folder access is enabled and at least one folder
        // survived filtering. Otherwise the key is removed.
        if (state.FolderAccessEnabled && state.WorkspaceFolders.Count > 0)
        {
            profile["allowedWorkspaceFolders"] = new JsonArray(
                state.WorkspaceFolders.Select(folder => JsonValue.Create(folder)).ToArray());
        }
        else
        {
            profile.Remove("allowedWorkspaceFolders");
        }

        var entries = metadata["entries"] as JsonArray
            ?? new JsonArray();
        metadata["entries"] = entries;
        // An existing entry with the managed id, in any case, is dropped, and non-object entries
        // are dropped too. The kept entries are deep-cloned because a JsonNode can have only one
        // parent and cannot move into the new array while still attached to the old one. For
        // example, entries [A, ours, B] become [A, B, ours].
        var nonManagedEntries = entries
            .OfType<JsonObject>()
            .Where(item => !string.Equals(
                item["id"]?.GetValue<string>(),
                ManagedDesktopProfileId,
                StringComparison.OrdinalIgnoreCase))
            .Select(item => item.DeepClone())
            .ToArray();
        var cleanEntries = new JsonNode?[nonManagedEntries.Length + 1];
        Array.Copy(nonManagedEntries, cleanEntries, nonManagedEntries.Length);
        cleanEntries[^1] = new JsonObject
        {
            ["id"] = ManagedDesktopProfileId,
            ["name"] = "Claude Gateway"
        };
        metadata["entries"] = new JsonArray(cleanEntries);
        metadata["appliedId"] = ManagedDesktopProfileId;

        var deployment = LoadObject(_paths.DesktopDeploymentConfigPath);
        // The deployment mode is captured once across applies, like appliedId above, so a re-apply
        // does not record this app's own "3p" value as the user's previous mode.
        if (!state.CapturedDesktopDeploymentMode)
        {
            state.PreviousDesktopDeploymentMode = deployment["deploymentMode"]?.GetValue<string>();
            state.CapturedDesktopDeploymentMode = true;
        }

        deployment["deploymentMode"] = "3p";
        // Each save writes the file, hashes it and saves state, so the recorded hash always
        // describes the bytes last written.
        SaveManagedJson(state, _paths.DesktopLocalProfilePath, profile);
        SaveManagedJson(state, _paths.DesktopLocalMetadataPath, metadata);
        SaveManagedJson(state, _paths.DesktopDeploymentConfigPath, deployment);
    }

    private void RestoreDesktopLocalConfiguration(PersistedState state)
    {
        // The records are reset only after all three files are handled, because the metadata and
        // deployment cleanups read the previous values.
        RestoreOrCleanManagedFile(
            state,
            _paths.DesktopLocalMetadataPath,
            () => CleanDesktopLocalMetadata(state));
        RestoreOrCleanManagedFile(
            state,
            _paths.DesktopLocalProfilePath,
            CleanDesktopLocalProfile);
        RestoreOrCleanManagedFile(
            state,
            _paths.DesktopDeploymentConfigPath,
            () => CleanDesktopDeploymentConfig(state));
        state.CapturedDesktopLocalAppliedId = false;
        state.PreviousDesktopLocalAppliedId = null;
        state.CapturedDesktopDeploymentMode = false;
        state.PreviousDesktopDeploymentMode = null;
    }

    /// <summary>
    /// Used when the metadata file changed after being written. appliedId is reset only while it
    /// still names this app's entry, going back to the captured id or being removed when none was
    /// captured. The file is saved even when nothing changed.
    /// </summary>
    private void CleanDesktopLocalMetadata(PersistedState state)
    {
        if (!File.Exists(_paths.DesktopLocalMetadataPath))
        {
            return;
        }

        var root = LoadObject(_paths.DesktopLocalMetadataPath);
        if (string.Equals(
                root["appliedId"]?.GetValue<string>(),
                ManagedDesktopProfileId,
                StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(state.PreviousDesktopLocalAppliedId))
            {
                root.Remove("appliedId");
            }
            else
            {
                root["appliedId"] = state.PreviousDesktopLocalAppliedId;
            }
        }

        if (root["entries"] is JsonArray entries)
        {
            root["entries"] = new JsonArray(
                entries.OfType<JsonObject>()
                    .Where(item => !string.Equals(
                        item["id"]?.GetValue<string>(),
                        ManagedDesktopProfileId,
                        StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.DeepClone())
                    .ToArray());
        }

        SaveJson(_paths.DesktopLocalMetadataPath, root);
    }

    /// <summary>
    /// Removes the nine managed keys and keeps the rest of the profile. A profile left empty is
    /// deleted.
    /// </summary>
    private void CleanDesktopLocalProfile()
    {
        if (!File.Exists(_paths.DesktopLocalProfilePath))
        {
            return;
        }

        var root = LoadObject(_paths.DesktopLocalProfilePath);
        var managedPropertyNames = DeveloperPolicyNames
            .Concat(GatewayPolicyStringNames)
            .Append("allowedWorkspaceFolders");
        foreach (var name in managedPropertyNames)
        {
            root.Remove(name);
        }

        if (root.Count == 0)
        {
            File.Delete(_paths.DesktopLocalProfilePath);
            return;
        }

        SaveJson(_paths.DesktopLocalProfilePath, root);
    }

    private void CleanDesktopDeploymentConfig(PersistedState state)
    {
        if (!File.Exists(_paths.DesktopDeploymentConfigPath))
        {
            return;
        }

        var root = LoadObject(_paths.DesktopDeploymentConfigPath);
        // A mode the user changed away from "3p" is left alone. Otherwise the captured mode is put
        // back, or the key is removed when none was captured.
        if (!string.Equals(
                root["deploymentMode"]?.GetValue<string>(),
                "3p",
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(state.PreviousDesktopDeploymentMode))
        {
            root.Remove("deploymentMode");
        }
        else
        {
            root["deploymentMode"] = state.PreviousDesktopDeploymentMode;
        }

        SaveJson(_paths.DesktopDeploymentConfigPath, root);
    }

    private void UpdateDesktopConfiguration(PersistedState state, string baseUrl, string apiKey)
    {
        RegisterManagedFile(state, _paths.ClaudeDesktopConfig);
        var root = LoadObject(_paths.ClaudeDesktopConfig);
        if (root["mcpServers"] is null)
        {
            root["mcpServers"] = new JsonObject();
        }

        var env = root["env"] as JsonObject ?? new JsonObject();
        root["env"] = env;
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedDesktopConfigEnvironmentValues,
            "ANTHROPIC_BASE_URL",
            baseUrl);
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedDesktopConfigEnvironmentValues,
            "ANTHROPIC_AUTH_TOKEN",
            apiKey);
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedDesktopConfigEnvironmentValues,
            "ANTHROPIC_API_KEY",
            apiKey);
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedDesktopConfigEnvironmentValues,
            "ANTHROPIC_CUSTOM_HEADERS",
            UpsertCustomHeader(env["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>(), "x-api-key", apiKey));
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedDesktopConfigEnvironmentValues,
            "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC",
            "1");
        SaveManagedJson(state, _paths.ClaudeDesktopConfig, root);
    }

    private void UpdateClaudeSettings(PersistedState state, string baseUrl, string apiKey)
    {
        // Registers the file before reading it so the original is backed up. A file that is not a
        // JSON object makes LoadObject throw, which triggers the apply rollback.
        RegisterManagedFile(state, _paths.ClaudeSettings);
        var root = LoadObject(_paths.ClaudeSettings);
        // Set only when absent, so a schema value already in the file is kept.
        root["$schema"] ??= "https://json.schemastore.org/claude-code-settings.json";
        var env = root["env"] as JsonObject ?? new JsonObject();
        root["env"] = env;
        // Captured before any write. Only names without a record are captured, so across
        // re-applies the first value seen, the user's own, is kept.
        CapturePreviousJsonEnvironmentValues(
            env,
            state.PreviousClaudeSettingsEnvironmentValues,
            ManagedClaudeSettingsEnvironmentNames);
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "ANTHROPIC_BASE_URL",
            baseUrl);
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "ANTHROPIC_AUTH_TOKEN",
            apiKey);
        // The empty string is a marker for "removed by this app". RestoreJsonValueIfManaged then
        // brings back the previous value only while the key is still absent.
        state.ManagedClaudeSettingsEnvironmentValues["ANTHROPIC_API_KEY"] = string.Empty;
        env.Remove("ANTHROPIC_API_KEY");
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC",
            "1");
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY",
            "1");
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "CLAUDE_CODE_DISABLE_EXPERIMENTAL_BETAS",
            "1");
        // The model variables are pinned to fixed values on every apply, whatever was there
        // before, and cleanup restores the captured earlier values.
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "ANTHROPIC_DEFAULT_OPUS_MODEL",
            "claude-opus-4-8");
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "ANTHROPIC_DEFAULT_SONNET_MODEL",
            "claude-sonnet-4-6");
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "ANTHROPIC_DEFAULT_HAIKU_MODEL",
            "claude-haiku-4-5");
        SetManagedJsonEnvironmentValue(
            env,
            state.ManagedClaudeSettingsEnvironmentValues,
            "ANTHROPIC_SMALL_FAST_MODEL",
            "claude-haiku-4-5");

        // "auto" (also the default when the input was blank) removes the model key and records
        // nothing, so cleanup leaves the key alone. Any other value is written and recorded so
        // cleanup removes it only while it is unchanged.
        if (string.Equals(state.DefaultModel, "auto", StringComparison.OrdinalIgnoreCase))
        {
            state.ManagedDefaultModel = null;
            root.Remove("model");
        }
        else
        {
            state.ManagedDefaultModel = state.DefaultModel;
            root["model"] = state.DefaultModel;
        }

        SaveManagedJson(state, _paths.ClaudeSettings, root);
    }

    private void UpdateClaudeConfig(PersistedState state, string apiKey)
    {
        RegisterManagedFile(state, _paths.ClaudeConfig);
        var root = LoadObject(_paths.ClaudeConfig);
        state.ManagedClaudeConfigPrimaryApiKey = apiKey;
        root["primaryApiKey"] = apiKey;
        SaveManagedJson(state, _paths.ClaudeConfig, root);
    }

    private void UpdateIdeSettings(PersistedState state, string path, string baseUrl, string apiKey)
    {
        // Returns before RegisterManagedFile when the editor's settings directory is missing, so
        // nothing is backed up, written or recorded for the editor.
        var directory = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(directory))
        {
            return;
        }

        RegisterManagedFile(state, path);
        var root = LoadObject(path);
        root["claudeCode.disableLoginPrompt"] = true;
        root["claudeCode.preferredLocation"] = "panel";
        var variables = new JsonArray();

        // Earlier values are captured from the existing array before it is filtered. Entries whose
        // names the app owns are dropped; all others, including non-object entries, are
        // deep-cloned into the new array.
        var existing = root["claudeCode.environmentVariables"] as JsonArray ?? new JsonArray();
        CapturePreviousIdeEnvironmentValues(state, existing);
        foreach (var item in existing)
        {
            if (item is JsonObject obj
                && IdeEnvironmentNames.Contains(obj["name"]?.GetValue<string>() ?? string.Empty))
            {
                continue;
            }

            variables.Add(item?.DeepClone());
        }

        AddManagedIdeEnvironmentValue(state, variables, "ANTHROPIC_BASE_URL", baseUrl);
        AddManagedIdeEnvironmentValue(state, variables, "ANTHROPIC_AUTH_TOKEN", apiKey);
        // Recorded as the empty marker without writing an entry, so CleanIdeSettings treats an API
        // key entry with an empty value as managed.
        state.ManagedIdeEnvironmentValues["ANTHROPIC_API_KEY"] = string.Empty;
        AddManagedIdeEnvironmentValue(state, variables, "CLAUDE_CODE_ENABLE_GATEWAY_MODEL_DISCOVERY", "1");
        root["claudeCode.environmentVariables"] = variables;
        SaveManagedJson(state, path, root);
    }

    private static void SetManagedJsonEnvironmentValue(
        JsonObject env,
        Dictionary<string, string> managedValues,
        string name,
        string value)
    {
        // The managed record is overwritten on every call, so it always holds the value written
        // last, unlike the previous-value records, which keep the first capture.
        managedValues[name] = value;
        env[name] = value;
    }

    private static void CapturePreviousJsonEnvironmentValues(
        JsonObject env,
        Dictionary<string, string?> previousValues,
        IEnumerable<string> names)
    {
        // A name gets a record only once. Absent keys are recorded as null, and a non-string value
        // throws from GetValue, which propagates to the apply's rollback.
        foreach (var name in names)
        {
            if (!previousValues.ContainsKey(name))
            {
                previousValues[name] = env[name]?.GetValue<string>();
            }
        }
    }

    private static void CapturePreviousIdeEnvironmentValues(PersistedState state, JsonArray variables)
    {
        // Same first-capture rule as for the settings file: a name that already has a record keeps
        // it. A name with no entry is recorded as null.
        foreach (var name in IdeEnvironmentNames)
        {
            if (!state.PreviousIdeEnvironmentValues.ContainsKey(name))
            {
                state.PreviousIdeEnvironmentValues[name] = variables.OfType<JsonObject>()
                    .FirstOrDefault(item => string.Equals(
                        item["name"]?.GetValue<string>(),
                        name,
                        StringComparison.OrdinalIgnoreCase))?["value"]?.GetValue<string>();
            }
        }
    }

    private static void AddManagedIdeEnvironmentValue(
        PersistedState state,
        JsonArray variables,
        string name,
        string value)
    {
        // Records the value and appends a new name/value object. The caller must already have
        // removed older entries with the same name.
        state.ManagedIdeEnvironmentValues[name] = value;
        variables.Add(new JsonObject
        {
            ["name"] = name,
            ["value"] = value
        });
    }

    private void BackupAndDisableOAuthCredentials(PersistedState state)
    {
        if (!File.Exists(_paths.ClaudeCredentials))
        {
            return;
        }

        Directory.CreateDirectory(_paths.BackupRoot);
        var backupPath = Path.Combine(
            _paths.BackupRoot,
            $"credentials-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        File.Copy(_paths.ClaudeCredentials, backupPath, overwrite: true);
        File.Delete(_paths.ClaudeCredentials);
        state.CredentialsBackupPath = backupPath;
    }

    /// <summary>
    /// If a credentials file exists again, it is kept and the backup path is forgotten. Otherwise
    /// the backup is copied back without overwriting. Nothing happens when no backup is recorded or
    /// the backup file is gone.
    /// </summary>
    private void RestoreOAuthCredentials(PersistedState state)
    {
        if (File.Exists(_paths.ClaudeCredentials))
        {
            state.CredentialsBackupPath = null;
            return;
        }

        if (string.IsNullOrWhiteSpace(state.CredentialsBackupPath)
            || !File.Exists(state.CredentialsBackupPath))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(_paths.ClaudeCredentials)!);
        File.Copy(state.CredentialsBackupPath, _paths.ClaudeCredentials, overwrite: false);
        state.CredentialsBackupPath = null;
    }

    private void ApplyPolicies(PersistedState state, string baseUrl, string apiKey)
    {
        foreach (var name in DeveloperPolicyNames)
        {
            if (!state.PreviousPolicyValues.ContainsKey(name))
            {
                state.PreviousPolicyValues[name] = _policies.GetDword(name);
            }

            var value = state.DeveloperModeEnabled ? 1 : 0;
            state.ManagedPolicyValues[name] = value;
            _policies.SetDword(name, value);
        }

        SetManagedPolicyString(state, "inferenceProvider", "gateway");
        SetManagedPolicyString(state, "inferenceGatewayBaseUrl", baseUrl);
        SetManagedPolicyString(state, "inferenceCredentialKind", "static");
        SetManagedPolicyString(state, "inferenceGatewayApiKey", apiKey);
        SetManagedPolicyString(state, "inferenceGatewayAuthScheme", "bearer");

        if (!state.CapturedAllowedWorkspaceFolders)
        {
            state.PreviousAllowedWorkspaceFolders = _policies.GetString("allowedWorkspaceFolders");
            state.CapturedAllowedWorkspaceFolders = true;
        }

        var allowedFolders = state.FolderAccessEnabled && state.WorkspaceFolders.Count > 0
            ? JsonSerializer.Serialize(state.WorkspaceFolders)
            : null;
        _policies.SetString("allowedWorkspaceFolders", allowedFolders);
    }

    private void SetManagedPolicyString(PersistedState state, string name, string value)
    {
        if (!state.PreviousPolicyStringValues.ContainsKey(name))
        {
            state.PreviousPolicyStringValues[name] = _policies.GetString(name);
        }

        state.ManagedPolicyStringValues[name] = value;
        _policies.SetString(name, value);
    }

    private void RestorePolicies(PersistedState state)
    {
        foreach (var name in DeveloperPolicyNames)
        {
            // A recorded previous value is written back, even a null one. Without one, the name is
            // cleared only while the store still holds the managed value. Access-denied writes are
            // ignored, yet the records are still cleared below.
            if (state.PreviousPolicyValues.TryGetValue(name, out var previous))
            {
                TrySetPolicyDword(name, previous);
            }
            else if (state.ManagedPolicyValues.TryGetValue(name, out var managed)
                     && ReadPolicyDword(name) == managed)
            {
                TrySetPolicyDword(name, null);
            }
        }

        state.PreviousPolicyValues.Clear();
        state.ManagedPolicyValues.Clear();

        foreach (var name in GatewayPolicyStringNames)
        {
            if (state.PreviousPolicyStringValues.TryGetValue(name, out var previous))
            {
                TrySetPolicyString(name, previous);
            }
            else if (state.ManagedPolicyStringValues.TryGetValue(name, out var managed)
                     && string.Equals(ReadPolicyString(name), managed, StringComparison.Ordinal))
            {
                TrySetPolicyString(name, null);
            }
        }

        state.PreviousPolicyStringValues.Clear();
        state.ManagedPolicyStringValues.Clear();

        // The folder list is restored whenever it was captured, whatever its current value, and a
        // null capture is passed on as null.
        if (state.CapturedAllowedWorkspaceFolders)
        {
            TrySetPolicyString("allowedWorkspaceFolders", state.PreviousAllowedWorkspaceFolders);
        }

        state.CapturedAllowedWorkspaceFolders = false;
        state.PreviousAllowedWorkspaceFolders = null;
    }

    private void TrySetPolicyDword(string name, int? value)
    {
        try
        {
            // Swallows only access-denied errors, so deactivation can finish without administrator
            // rights to the policy store.
            _policies.SetDword(name, value);
        }
        catch (Exception ex) when (IsPolicyAccessDenied(ex))
        {
        }
    }

    private void TrySetPolicyString(string name, string? value)
    {
        try
        {
            _policies.SetString(name, value);
        }
        catch (Exception ex) when (IsPolicyAccessDenied(ex))
        {
        }
    }

    /// <summary>
    /// Used when the settings file changed after being written. Each managed key is restored only
    /// while it still holds the written value, and an env object left empty is removed.
    /// </summary>
    private void CleanClaudeSettings(PersistedState state)
    {
        if (!File.Exists(_paths.ClaudeSettings))
        {
            return;
        }

        var root = LoadObject(_paths.ClaudeSettings);
        if (root["env"] is JsonObject env)
        {
            foreach (var name in ManagedClaudeSettingsEnvironmentNames)
            {
                RestoreJsonValueIfManaged(
                    env,
                    state.ManagedClaudeSettingsEnvironmentValues,
                    state.PreviousClaudeSettingsEnvironmentValues,
                    name);
            }

            if (env.Count == 0)
            {
                root.Remove("env");
            }
        }

        // The model key is removed only when a non-auto model was recorded and the file still
        // holds exactly that value.
        if (!string.IsNullOrWhiteSpace(state.ManagedDefaultModel)
            && string.Equals(
                root["model"]?.GetValue<string>(),
                state.ManagedDefaultModel,
                StringComparison.Ordinal))
        {
            root.Remove("model");
        }

        SaveJson(_paths.ClaudeSettings, root);
    }

    private void CleanClaudeConfig(PersistedState state, string? managedKey)
    {
        if (!File.Exists(_paths.ClaudeConfig))
        {
            return;
        }

        var root = LoadObject(_paths.ClaudeConfig);
        // Prefers the recorded key and falls back to the key read before restoring, so a
        // primaryApiKey equal to either is removed and a different key is kept.
        var candidate = state.ManagedClaudeConfigPrimaryApiKey ?? managedKey;
        if (!string.IsNullOrWhiteSpace(candidate)
            && string.Equals(
                root["primaryApiKey"]?.GetValue<string>(),
                candidate,
                StringComparison.Ordinal))
        {
            root.Remove("primaryApiKey");
        }

        SaveJson(_paths.ClaudeConfig, root);
    }

    /// <summary>
    /// Login-prompt and location keys are removed only while they still hold the values
    /// UpdateIdeSettings writes. Managed variables are dropped by exact value, and earlier
    /// non-blank values come back for names no longer present. For example, with BASE recorded as
    /// "u" and captured as "old", an entry BASE=u is removed and BASE=old is added.
    /// </summary>
    private void CleanIdeSettings(PersistedState state, string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        var root = LoadObject(path);
        if (TryGetJsonValue<bool>(root["claudeCode.disableLoginPrompt"], out var disabled) && disabled)
        {
            root.Remove("claudeCode.disableLoginPrompt");
        }

        if (TryGetJsonValue<string>(root["claudeCode.preferredLocation"], out var location)
            && location == "panel")
        {
            root.Remove("claudeCode.preferredLocation");
        }

        if (root["claudeCode.environmentVariables"] is JsonArray variables)
        {
            var kept = variables.OfType<JsonObject>()
                .Where(item => !IsManagedIdeEnvironmentValue(state, item))
                .Select(item => item.DeepClone())
                .ToList();
            foreach (var (name, previous) in state.PreviousIdeEnvironmentValues)
            {
                if (!string.IsNullOrWhiteSpace(previous) && !kept.OfType<JsonObject>()
                        .Any(item => string.Equals(
                            item["name"]?.GetValue<string>(),
                            name,
                            StringComparison.OrdinalIgnoreCase)))
                {
                    kept.Add(new JsonObject { ["name"] = name, ["value"] = previous });
                }
            }

            // An array left empty is removed instead of being written as [].
            if (kept.Count == 0)
            {
                root.Remove("claudeCode.environmentVariables");
            }
            else
            {
                root["claudeCode.environmentVariables"] = new JsonArray(kept.ToArray());
            }
        }

        SaveJson(path, root);
    }

    private static bool IsManagedIdeEnvironmentValue(PersistedState state, JsonObject item)
    {
        var name = item["name"]?.GetValue<string>() ?? string.Empty;
        // Unknown names are never managed. For a recorded name, only an exactly equal value
        // counts, so an entry the user edited since is kept.
        if (!state.ManagedIdeEnvironmentValues.TryGetValue(name, out var managedValue))
        {
            return false;
        }

        return string.Equals(
            item["value"]?.GetValue<string>(),
            managedValue,
            StringComparison.Ordinal);
    }

    private static void RestoreJsonValueIfManaged(
        JsonObject env,
        Dictionary<string, string> managedValues,
        Dictionary<string, string?> previousValues,
        string name)
    {
        if (!managedValues.TryGetValue(name, out var managedValue))
        {
            return;
        }

        var currentValue = env[name]?.GetValue<string>();
        // A non-empty managed value must match the current value. The empty marker matches a
        // missing key or an empty string. For example, with managed "" and current "x" the
        // comparison fails and the key stays; with current null the previous value is restored.
        if (managedValue.Length != 0
            || currentValue is not null)
        {
            if (!string.Equals(currentValue, managedValue, StringComparison.Ordinal))
            {
                return;
            }
        }

        // A captured non-null value is written back. Otherwise the key is removed.
        if (previousValues.TryGetValue(name, out var previousValue) && previousValue is not null)
        {
            env[name] = previousValue;
        }
        else
        {
            env.Remove(name);
        }
    }

    private static void RemoveJsonValueIfManaged(
        JsonObject env,
        Dictionary<string, string> managedValues,
        string name)
    {
        if (!managedValues.TryGetValue(name, out var managedValue))
        {
            return;
        }

        // Removes the key while it still equals the managed value. Earlier values are not restored
        // here.
        if (string.Equals(env[name]?.GetValue<string>(), managedValue, StringComparison.Ordinal))
        {
            env.Remove(name);
        }
    }

    private static bool TryGetJsonValue<T>(JsonNode? node, out T? value)
    {
        try
        {
            // An explicit JSON null arrives as a null node and returns false. A value of the wrong
            // JSON type makes GetValue throw InvalidOperationException, which also returns false.
            value = node is null ? default : node.GetValue<T>();
            return node is not null;
        }
        catch (InvalidOperationException)
        {
            value = default;
            return false;
        }
        catch (FormatException)
        {
            value = default;
            return false;
        }
    }

    private void CleanDesktopConfiguration(PersistedState state)
    {
        if (!File.Exists(_paths.ClaudeDesktopConfig))
        {
            return;
        }

        var root = LoadObject(_paths.ClaudeDesktopConfig);
        if (root["env"] is JsonObject env)
        {
            // Used when the desktop config file changed after being written. Plain managed keys
            // are removed while unchanged, and the headers value loses only an unchanged x-api-key
            // line.
            foreach (var name in ManagedDesktopConfigEnvironmentNames.Where(name => name != "ANTHROPIC_CUSTOM_HEADERS"))
            {
                RemoveJsonValueIfManaged(env, state.ManagedDesktopConfigEnvironmentValues, name);
            }

            var current = env["ANTHROPIC_CUSTOM_HEADERS"]?.GetValue<string>();
            if (current is not null)
            {
                var managed = state.ManagedDesktopConfigEnvironmentValues.GetValueOrDefault("ANTHROPIC_CUSTOM_HEADERS");
                var currentKey = ReadCustomHeader(current, "x-api-key");
                var managedKey = ReadCustomHeader(managed, "x-api-key");
                if (!string.IsNullOrWhiteSpace(currentKey)
                    && string.Equals(currentKey, managedKey, StringComparison.Ordinal))
                {
                    var cleaned = RemoveCustomHeader(current, "x-api-key");
                    if (cleaned is null)
                    {
                        env.Remove("ANTHROPIC_CUSTOM_HEADERS");
                    }
                    else
                    {
                        env["ANTHROPIC_CUSTOM_HEADERS"] = cleaned;
                    }
                }
            }

            // An env object left empty is removed.
            if (env.Count == 0)
            {
                root.Remove("env");
            }
        }

        SaveJson(_paths.ClaudeDesktopConfig, root);
    }

    private void RegisterManagedFile(PersistedState state, string path)
    {
        // Already managed: the current content is copied as an update backup, and the first
        // original backup is kept unchanged.
        if (state.ManagedFiles.ContainsKey(path))
        {
            BackupRolling(path);
            return;
        }

        // ExistedBefore decides whether restoring copies the original back or deletes the file.
        // The state is saved at once so the record exists before the file is written.
        var existed = File.Exists(path);
        string? originalBackup = null;
        if (existed)
        {
            Directory.CreateDirectory(_paths.BackupRoot);
            originalBackup = Path.Combine(
                _paths.BackupRoot,
                $"original-{SanitizeFileName(path)}-{DateTime.Now:yyyyMMdd-HHmmssfff}.bak");
            File.Copy(path, originalBackup, overwrite: true);
        }

        state.ManagedFiles[path] = new ManagedFileState
        {
            ExistedBefore = existed,
            OriginalBackupPath = originalBackup
        };
        _states.Save(state);
    }

    private void SaveManagedJson(PersistedState state, string path, JsonObject root)
    {
        SaveJson(path, root);
        // The path must already be registered, or the indexer throws KeyNotFoundException. The
        // hash is computed from the bytes actually written.
        state.ManagedFiles[path].ManagedSha256 = ComputeHash(path);
        _states.Save(state);
    }

    private void RestoreOrCleanManagedFile(PersistedState state, string path, Action clean)
    {
        if (!state.ManagedFiles.TryGetValue(path, out var managed))
        {
            return;
        }

        // A matching hash means the file is untouched since it was last written, so it is replaced
        // by its original or deleted when it did not exist before. A missing file with no recorded
        // hash matches as null equals null. Any other case, and a file that existed before whose
        // original backup is gone, goes through the key-by-key clean callback.
        var currentHash = File.Exists(path) ? ComputeHash(path) : null;
        if (string.Equals(currentHash, managed.ManagedSha256, StringComparison.OrdinalIgnoreCase)
            && (!managed.ExistedBefore || File.Exists(managed.OriginalBackupPath)))
        {
            if (managed.ExistedBefore
                && !string.IsNullOrWhiteSpace(managed.OriginalBackupPath)
                && File.Exists(managed.OriginalBackupPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Copy(managed.OriginalBackupPath, path, overwrite: true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        else
        {
            try
            {
                clean();
            }
            finally
            {
                // Also when clean throws, so a later apply records a fresh original.
                state.ManagedFiles.Remove(path);
            }

            return;
        }

        // The record is removed in every case, so a second restore does nothing for this path.
        state.ManagedFiles.Remove(path);
    }

    private void BackupRolling(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        Directory.CreateDirectory(_paths.BackupRoot);
        // The millisecond timestamp keeps backups apart, and a collision within the same
        // millisecond overwrites.
        var backupPath = Path.Combine(
            _paths.BackupRoot,
            $"update-{SanitizeFileName(path)}-{DateTime.Now:yyyyMMdd-HHmmssfff}.bak");
        File.Copy(path, backupPath, overwrite: true);
    }

    private static JsonObject LoadObject(string path)
    {
        // A missing or zero-length file is treated as an empty object, so writing creates it
        // fresh.
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
        {
            return new JsonObject();
        }

        try
        {
            var options = new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            };
            // Comments and trailing commas are accepted, but JsonNode keeps no comments, so
            // comments are not carried into the rewritten file. A root that is not an object and a
            // parse error both surface as InvalidDataException naming the path.
            return JsonNode.Parse(File.ReadAllText(path), documentOptions: options) as JsonObject
                ?? throw new InvalidDataException("A raiz do arquivo não é um objeto JSON.");
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException)
        {
            throw new InvalidDataException("Não foi possível editar o JSON com segurança: " + path, ex);
        }
    }

    private static void SaveJson(string path, JsonObject root)
    {
        // The text is written to a sibling temporary file and then moved over the target, so the
        // target is replaced in one step rather than left half-written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tempPath = path + ".gateway.tmp";
        File.WriteAllText(
            tempPath,
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPath, path, overwrite: true);
    }

    private static string ValidateApiKey(string value)
    {
        // The value is trimmed, then must be at least 20 characters with no inner whitespace. For
        // example, "  abc  " trims to "abc", length 3, and throws.
        var trimmed = (value ?? string.Empty).Trim();
        if (trimmed.Length < 20 || trimmed.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("Informe uma chave de API válida.");
        }

        return trimmed;
    }

    private static string ComputeHash(string path)
    {
        using var stream = File.OpenRead(path);
        // The hex string is uppercase, and comparisons against recorded hashes ignore case.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static string SanitizeFileName(string path)
    {
        // Uses the whole path and replaces characters invalid in file names with '_', so
        // same-named files in different folders, such as the tool's and the editor's
        // settings.json, never share a backup name.
        return string.Concat(path
            .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
    }

    /// <summary>
    /// What ReadDesktopLocalConnection found in the applied profile and deployment files. An
    /// all-null value with false flags means none was readable.
    /// </summary>
    private sealed record DesktopLocalConnection(
        string? Provider,
        string? BaseUrl,
        string? ApiKey,
        string? CredentialKind,
        string? AuthScheme,
        bool DeploymentModeEnabled,
        bool DeveloperModeEnabled,
        bool FolderAccessEnabled);
}
