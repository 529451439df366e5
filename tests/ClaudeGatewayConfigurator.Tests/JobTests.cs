/*
 * One test for each job of the window that runs below it: open, activate, refuse bad input, save
 * again, roll back, deactivate and test the gateway.
 */
using ClaudeGatewayConfigurator.Services;
using ClaudeGatewayConfigurator.Stubs;
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public sealed class JobTests
{
    /// <summary>
    /// A profile id that is not the app's managed one, so the tests can tell the user's own desktop
    /// profile from the app's.
    /// </summary>
    private const string OtherProfileId = "11111111-1111-1111-1111-111111111111";
    /// <summary>
    /// The user's metadata selects their own profile; backups and restores are compared with this
    /// exact text, so it must stay byte-for-byte as written.
    /// </summary>
    private const string UserMetadata = "{\"appliedId\":\"" + OtherProfileId + "\",\"entries\":[{\"id\":\"" + OtherProfileId + "\",\"name\":\"Mine\"}]}";
    /// <summary>
    /// An env block with a user variable, FOO, so the tests can show that the gateway variables are
    /// merged into env instead of replacing it.
    /// </summary>
    private const string UserSettings = "{\"theme\":\"dark\",\"env\":{\"FOO\":\"bar\"}}";
    private const string UserEditorSettings = "{\"editor.fontSize\":14}";

    [Fact]
    public async Task OpenShowsInactiveUntilAppliedThenTheAppliedConnection()
    {
        using var sandbox = new Sandbox();
        // Before any apply, the saved state and the live inspection both report the connection as
        // inactive.
        Assert.False(sandbox.Service.LoadState().Activated);
        Assert.False(sandbox.Service.Inspect().Activated);

        // Applies with cli set to false; the snapshot must then find the desktop part configured
        // and read back the same address and key.
        await sandbox.Service.ApplyAsync(Sandbox.Configuration(cli: false));

        var snapshot = sandbox.Service.Inspect();
        Assert.True(snapshot.Activated);
        Assert.True(snapshot.DesktopConfigured);
        Assert.Equal(Sandbox.Url, snapshot.BaseUrl);
        Assert.Equal(Sandbox.Key, snapshot.ApiKey);
    }

    [Fact]
    public async Task ActivateWritesEveryTargetKeepsTheUserKeysAndBacksUpOriginals()
    {
        using var sandbox = new Sandbox();
        var paths = sandbox.Paths;
        WriteUserFiles(sandbox);

        await sandbox.Service.ApplyAsync(Sandbox.Configuration());

        var profile = Sandbox.Json(paths.DesktopLocalProfilePath);
        Assert.Equal(Sandbox.Url, (string?)profile["inferenceGatewayBaseUrl"]);
        Assert.Equal(Sandbox.Key, (string?)profile["inferenceGatewayApiKey"]);
        var metadata = Sandbox.Json(paths.DesktopLocalMetadataPath);
        Assert.Equal(Path.GetFileNameWithoutExtension(paths.DesktopLocalProfilePath), (string?)metadata["appliedId"]);
        // The user's own entry stays first, and the managed profile is added after it rather than
        // replacing it.
        Assert.Equal(
            [OtherProfileId, (string?)metadata["appliedId"]],
            metadata["entries"]!.AsArray().Select(entry => (string?)entry!["id"]));
        Assert.Equal("3p", (string?)Sandbox.Json(paths.DesktopDeploymentConfigPath)["deploymentMode"]);

        // The gateway address and token join env next to FOO, and the user's theme outside env
        // survives the apply.
        var settings = Sandbox.Json(paths.ClaudeSettings);
        Assert.Equal(Sandbox.Url, (string?)settings["env"]!["ANTHROPIC_BASE_URL"]);
        Assert.Equal(Sandbox.Key, (string?)settings["env"]!["ANTHROPIC_AUTH_TOKEN"]);
        Assert.Equal("bar", (string?)settings["env"]!["FOO"]);
        Assert.Equal("dark", (string?)settings["theme"]);

        var editor = Sandbox.Json(paths.VsCodeSettings);
        // The editor keeps its variables as an array of name and value objects. ToDictionary
        // throws on a repeated name, so this line also checks that each variable appears only
        // once.
        var variables = editor["claudeCode.environmentVariables"]!.AsArray()
            .ToDictionary(item => (string)item!["name"]!, item => (string?)item!["value"]);
        Assert.Equal(Sandbox.Url, variables["ANTHROPIC_BASE_URL"]);
        Assert.Equal(Sandbox.Key, variables["ANTHROPIC_AUTH_TOKEN"]);
        Assert.Equal(14, (int?)editor["editor.fontSize"]);

        // Only files directly under BackupRoot are read; each of the three originals must appear
        // there verbatim.
        var backups = Directory.GetFiles(sandbox.Service.BackupRoot).Select(File.ReadAllText).ToList();
        Assert.Contains(UserMetadata, backups);
        Assert.Contains(UserSettings, backups);
        Assert.Contains(UserEditorSettings, backups);
    }

    [Fact]
    public async Task ActivateRefusesAShortKeyOrABadAddressBeforeWritingAnyFile()
    {
        using var sandbox = new Sandbox();
        // The surrounding spaces are there to show that trimming does not rescue a key that is
        // still too short.
        var shortKey = Sandbox.Configuration();
        shortKey.ApiKey = "  sk-short  ";
        var badAddress = Sandbox.Configuration();
        // A scheme other than http or https fails NormalizeBaseUrl's check.
        badAddress.BaseUrl = "ftp://gw.test";

        await Assert.ThrowsAsync<ArgumentException>(() => sandbox.Service.ApplyAsync(shortKey));
        await Assert.ThrowsAsync<ArgumentException>(() => sandbox.Service.ApplyAsync(badAddress));

        // The sandbox root must still be absent. That proves both inputs were refused before any
        // file was written, including the state file and the backups.
        Assert.False(Directory.Exists(sandbox.Root));
    }

    [Fact]
    public async Task SaveWithTheDesktopOffRestoresItsFilesAndKeepsTheFirstBackups()
    {
        using var sandbox = new Sandbox();
        var paths = sandbox.Paths;
        WriteUserFiles(sandbox);
        await sandbox.Service.ApplyAsync(Sandbox.Configuration());
        // Remembers where the first apply backed up the user's settings, to compare after the
        // second apply.
        var firstBackup = sandbox.Service.LoadState().ManagedFiles[paths.ClaudeSettings].OriginalBackupPath;

        await sandbox.Service.ApplyAsync(Sandbox.Configuration(desktop: false));

        // Turning the desktop off restores the metadata to the user's exact text. The profile and
        // deployment files did not exist before, so they are deleted.
        Assert.Equal(UserMetadata, File.ReadAllText(paths.DesktopLocalMetadataPath));
        Assert.False(File.Exists(paths.DesktopLocalProfilePath));
        Assert.False(File.Exists(paths.DesktopDeploymentConfigPath));
        var snapshot = sandbox.Service.Inspect();
        Assert.True(snapshot.Activated);
        Assert.True(snapshot.CodeConfigured);
        Assert.False(snapshot.DesktopConfigured);
        var state = sandbox.Service.LoadState();
        // The second apply does not take a new backup of a file the app already manages. The first
        // backup keeps the user's original rather than the managed version.
        Assert.Equal(firstBackup, state.ManagedFiles[paths.ClaudeSettings].OriginalBackupPath);
        Assert.Equal(UserSettings, File.ReadAllText(firstBackup!));
    }

    [Fact]
    public async Task AFailedActivationRollsBackEveryFile()
    {
        using var sandbox = new Sandbox();
        var paths = sandbox.Paths;
        WriteUserFiles(sandbox);
        // A JSON array where an object is expected makes the apply fail partway through.
        Sandbox.Write(paths.ClaudeSettings, "[1, 2]");

        await Assert.ThrowsAsync<InvalidDataException>(() => sandbox.Service.ApplyAsync(Sandbox.Configuration()));

        // Whichever targets were written before the failure, each one must be back to its original
        // text or absent, and the state must not be marked active.
        Assert.Equal(UserMetadata, File.ReadAllText(paths.DesktopLocalMetadataPath));
        Assert.Equal("[1, 2]", File.ReadAllText(paths.ClaudeSettings));
        Assert.Equal(UserEditorSettings, File.ReadAllText(paths.VsCodeSettings));
        Assert.False(File.Exists(paths.DesktopLocalProfilePath));
        Assert.False(File.Exists(paths.DesktopDeploymentConfigPath));
        Assert.False(sandbox.Service.LoadState().Activated);
    }

    [Fact]
    public async Task DeactivateRestoresUntouchedFilesAndCleansEditedOnesKeyByKey()
    {
        using var sandbox = new Sandbox();
        var paths = sandbox.Paths;
        WriteUserFiles(sandbox);
        await sandbox.Service.ApplyAsync(Sandbox.Configuration());
        // Editing the theme makes the settings file differ from what the app last wrote, so its
        // stored hash no longer matches.
        var edited = Sandbox.Json(paths.ClaudeSettings);
        edited["theme"] = "light";
        Sandbox.Write(paths.ClaudeSettings, edited.ToJsonString());

        await sandbox.Service.DeactivateAsync();

        // Files the user did not touch come back verbatim from their backups, and files created by
        // the apply are removed.
        Assert.Equal(UserMetadata, File.ReadAllText(paths.DesktopLocalMetadataPath));
        Assert.Equal(UserEditorSettings, File.ReadAllText(paths.VsCodeSettings));
        Assert.False(File.Exists(paths.DesktopLocalProfilePath));
        Assert.False(File.Exists(paths.DesktopDeploymentConfigPath));
        // The edited file is not restored from its backup. Only the managed keys are removed, so
        // the new theme stays and env goes back to exactly FOO.
        var settings = Sandbox.Json(paths.ClaudeSettings);
        Assert.Equal("light", (string?)settings["theme"]);
        Assert.Equal("{\"FOO\":\"bar\"}", settings["env"]!.ToJsonString());
        Assert.False(sandbox.Service.Inspect().Activated);
    }

    [Fact]
    public async Task TestListsTheModelsWithTheKeyAndReportsFailuresWithoutThrowing()
    {
        // A stub gateway that accepts only Sandbox.Key and lists two models.
        using var gateway = new StubGateway(Sandbox.Key, "claude-sonnet-4-6", "claude-haiku-4-5");
        var client = new GatewayApiClient();

        // The trailing slash checks that NormalizeBaseUrl drops it before "/v1/models" is added;
        // the success message carries the model count, 2.
        var success = await client.TestAsync(gateway.BaseUrl + "/", Sandbox.Key);
        // The stub answers 401 to any other bearer key, and TestAsync puts that status code in its
        // message.
        var wrongKey = await client.TestAsync(gateway.BaseUrl, "sk-wrong-key-0123456789");
        gateway.Dispose();
        // After Dispose the port no longer listens, so the request fails and TestAsync returns a
        // failed result instead of throwing.
        var unreachable = await client.TestAsync(gateway.BaseUrl, Sandbox.Key);

        Assert.True(success.Success);
        Assert.Contains("2", success.Message);
        Assert.False(wrongKey.Success);
        Assert.Contains("401", wrongKey.Message);
        Assert.False(unreachable.Success);
        Assert.NotEmpty(unreachable.Message);
    }

    /// <summary>
    /// Writes the user's own desktop metadata, settings and editor settings, which the apply must
    /// back up and merge into.
    /// </summary>
    private static void WriteUserFiles(Sandbox sandbox)
    {
        Sandbox.Write(sandbox.Paths.DesktopLocalMetadataPath, UserMetadata);
        Sandbox.Write(sandbox.Paths.ClaudeSettings, UserSettings);
        Sandbox.Write(sandbox.Paths.VsCodeSettings, UserEditorSettings);
    }
}
