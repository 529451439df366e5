/*
 * The rules and error paths the jobs rest on: which connection counts as active, what a failed
 * apply may undo, a lost original backup, the custom-header lines, the default model, the folder
 * list and a policy store that refuses writes.
 */
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public sealed class RuleTests
{
    [Fact]
    public async Task TheCliTargetIsActiveWithoutTheEditorButNotWithABrokenEditorConfiguration()
    {
        using var sandbox = new Sandbox();
        // With desktop set to false, only the command-line targets are written, and that alone
        // counts as an active connection.
        await sandbox.Service.ApplyAsync(Sandbox.Configuration(desktop: false));

        Assert.True(sandbox.Service.Inspect().Activated);

        // Replacing the editor settings with an empty object removes the variables the app wrote
        // there, and Inspect then no longer reports an active connection.
        Sandbox.Write(sandbox.Paths.VsCodeSettings, "{}");
        Assert.False(sandbox.Service.Inspect().Activated);
    }

    [Fact]
    public async Task AFailedApplyLeavesTheUserConnectionVariablesAlone()
    {
        using var sandbox = new Sandbox();
        // The user already has their own address and token in the environment before the apply.
        sandbox.Environment.Set("ANTHROPIC_BASE_URL", Sandbox.Url);
        sandbox.Environment.Set("ANTHROPIC_AUTH_TOKEN", "the-user-token");
        Sandbox.Write(sandbox.Paths.ClaudeSettings, "not json");

        // The settings file is not JSON, so the apply fails. The user's variables must keep their
        // values afterwards, whether they were rolled back or never touched.
        await Assert.ThrowsAsync<InvalidDataException>(
            () => sandbox.Service.ApplyAsync(Sandbox.Configuration(desktop: false)));

        Assert.Equal(Sandbox.Url, sandbox.Environment.Get("ANTHROPIC_BASE_URL"));
        Assert.Equal("the-user-token", sandbox.Environment.Get("ANTHROPIC_AUTH_TOKEN"));
    }

    [Fact]
    public async Task AFailedApplyKeepsNoRecordOfTheBrokenFileForALaterDeactivation()
    {
        using var sandbox = new Sandbox();
        var settingsPath = sandbox.Paths.ClaudeSettings;
        // A trailing comma and a stray character make the file invalid JSON, so this apply fails.
        Sandbox.Write(settingsPath, "{ \"theme\": \"dark\", }x");
        await Assert.ThrowsAsync<InvalidDataException>(
            () => sandbox.Service.ApplyAsync(Sandbox.Configuration(desktop: false)));
        Sandbox.Write(settingsPath, "{ \"theme\": \"dark\" }");
        await sandbox.Service.ApplyAsync(Sandbox.Configuration(desktop: false));

        // Deactivation must give back the corrected text written before the successful apply. The
        // failed apply must therefore leave no backup or record of the broken text that would be
        // restored instead.
        await sandbox.Service.DeactivateAsync();

        Assert.Equal("{ \"theme\": \"dark\" }", File.ReadAllText(settingsPath));
    }

    [Fact]
    public async Task DeactivateCleansAnUntouchedFileWhoseOriginalBackupIsGone()
    {
        using var sandbox = new Sandbox();
        var settingsPath = sandbox.Paths.ClaudeSettings;
        Sandbox.Write(settingsPath, "{\"theme\":\"dark\"}");
        await sandbox.Service.ApplyAsync(Sandbox.Configuration(desktop: false));
        // With the backups gone, deactivation cannot restore the original text. It must remove the
        // managed keys from the file itself, which keeps the theme and drops ANTHROPIC_BASE_URL.
        Directory.Delete(sandbox.Paths.BackupRoot, recursive: true);

        await sandbox.Service.DeactivateAsync();

        var settings = Sandbox.Json(settingsPath);
        Assert.Equal("dark", (string?)settings["theme"]);
        Assert.Null(settings["env"]?["ANTHROPIC_BASE_URL"]);
    }

    [Theory]
    [InlineData("A: 1\nx-api-key: old", "A: 1|B: 2|x-api-key: old")]
    [InlineData(null, "A: 1|B: 2")]
    public async Task DeactivateTouchesOnlyTheManagedKeyLineOfTheCustomHeaders(string? previous, string expected)
    {
        // The state is built directly: the base URL had no earlier value, and the headers either
        // had "x-api-key: old" or did not exist.
        using var sandbox = new Sandbox();
        var state = sandbox.Service.LoadState();
        state.Activated = true;
        state.BaseUrl = Sandbox.Url;
        state.PreviousEnvironmentValues["ANTHROPIC_BASE_URL"] = null;
        state.PreviousEnvironmentValues["ANTHROPIC_CUSTOM_HEADERS"] = previous;
        state.ManagedEnvironmentValues["ANTHROPIC_BASE_URL"] = Sandbox.Url;
        state.ManagedEnvironmentValues["ANTHROPIC_CUSTOM_HEADERS"] = "A: 1\nx-api-key: " + Sandbox.Key;
        sandbox.States.Save(state);
        sandbox.Environment.Set("ANTHROPIC_BASE_URL", Sandbox.Url);
        // The live headers differ from what was stored: the line breaks are CRLF, the header name
        // is in another case, there are two spaces after the colon, and the user added "B: 2".
        // Inspect must still find the key.
        sandbox.Environment.Set("ANTHROPIC_CUSTOM_HEADERS", "A: 1\r\nX-Api-Key:  " + Sandbox.Key + "\r\nB: 2");
        Assert.Equal(Sandbox.Key, sandbox.Service.Inspect().ApiKey);

        // The base URL had no earlier value, so it is removed. In the headers, only the managed
        // key line changes. With the first data row, "A: 1" and "B: 2" stay and "x-api-key: old"
        // comes back at the end. With the null row, the key line is simply dropped.
        await sandbox.Service.DeactivateAsync();

        Assert.Null(sandbox.Environment.Get("ANTHROPIC_BASE_URL"));
        Assert.Equal(
            expected.Replace("|", Environment.NewLine),
            sandbox.Environment.Get("ANTHROPIC_CUSTOM_HEADERS"));
    }

    [Theory]
    [InlineData("claude-opus-4-8", null)]
    [InlineData("mine", "mine")]
    public async Task AChosenModelIsWrittenAndRemovedOnlyWhileUnchanged(string modelAfterEdit, string? modelAfterDeactivate)
    {
        using var sandbox = new Sandbox();
        var settingsPath = sandbox.Paths.ClaudeSettings;
        Sandbox.Write(settingsPath, "{\"theme\":\"dark\"}");
        var configuration = Sandbox.Configuration(desktop: false);
        // The spaces around the model name show that it is written trimmed.
        configuration.DefaultModel = " claude-opus-4-8 ";
        await sandbox.Service.ApplyAsync(configuration);
        var settings = Sandbox.Json(settingsPath);
        Assert.Equal("claude-opus-4-8", (string?)settings["model"]);
        settings["theme"] = "light";
        // The user edits the theme and then either leaves the model as the app wrote it or changes
        // it to "mine".
        settings["model"] = modelAfterEdit;
        Sandbox.Write(settingsPath, settings.ToJsonString());

        await sandbox.Service.DeactivateAsync();

        settings = Sandbox.Json(settingsPath);
        Assert.Equal("light", (string?)settings["theme"]);
        // Deactivation removes the model only when it still equals the value the app wrote. A
        // model the user changed stays, and the theme edit is kept in both cases.
        Assert.Equal(modelAfterDeactivate, (string?)settings["model"]);
    }

    [Fact]
    public async Task FolderAccessIsWrittenOnlyWithFoldersThatExist()
    {
        using var sandbox = new Sandbox();
        var folder = Directory.CreateDirectory(Path.Combine(sandbox.Root, "work")).FullName;
        var missing = Path.Combine(sandbox.Root, "missing");
        var configuration = Sandbox.Configuration(cli: false);
        configuration.FolderAccessEnabled = true;
        // One existing folder is listed twice, along with one folder that does not exist.
        configuration.WorkspaceFolders = [folder, folder, missing];

        await sandbox.Service.ApplyAsync(configuration);

        var folders = Sandbox.Json(sandbox.Paths.DesktopLocalProfilePath)["allowedWorkspaceFolders"]!.AsArray();
        // Only the existing folder is written, and only once.
        Assert.Equal([folder], folders.Select(item => (string?)item));
        Assert.True(sandbox.Service.Inspect().FolderAccessEnabled);

        configuration.WorkspaceFolders = [missing];
        // With no existing folder left, allowedWorkspaceFolders is left out of the profile, and
        // Inspect reports folder access as off.
        await sandbox.Service.ApplyAsync(configuration);

        Assert.Null(Sandbox.Json(sandbox.Paths.DesktopLocalProfilePath)["allowedWorkspaceFolders"]);
        Assert.False(sandbox.Service.Inspect().FolderAccessEnabled);
    }

    [Fact]
    public async Task APolicyStoreThatRefusesWritesDoesNotStopDeactivation()
    {
        using var sandbox = new Sandbox();
        await sandbox.Service.ApplyAsync(Sandbox.Configuration(cli: false));
        var state = sandbox.Service.LoadState();
        // The saved state now claims the app changed two policies, and the store then refuses
        // every write during deactivation.
        state.PreviousPolicyValues["isLocalDevMcpEnabled"] = null;
        state.ManagedPolicyStringValues["inferenceProvider"] = "gateway";
        state.CapturedAllowedWorkspaceFolders = true;
        sandbox.States.Save(state);
        sandbox.Policies.SetString("inferenceProvider", "gateway");
        sandbox.Policies.RefuseWrites = true;

        await sandbox.Service.DeactivateAsync();

        // Deactivation still completes: the profile file is deleted, the state turns inactive and
        // the captured policy values are cleared. The refused policy write leaves "gateway" in the
        // store.
        Assert.False(File.Exists(sandbox.Paths.DesktopLocalProfilePath));
        state = sandbox.Service.LoadState();
        Assert.False(state.Activated);
        Assert.Empty(state.PreviousPolicyValues);
        Assert.Equal("gateway", sandbox.Policies.GetString("inferenceProvider"));
    }
}
