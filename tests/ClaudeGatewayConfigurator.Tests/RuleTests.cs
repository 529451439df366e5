/*
 * The rules and error paths the jobs rest on: which connection counts as active, what a failed
 * apply may undo, the custom-header lines, the default model, the folder list and a policy store
 * that refuses writes.
 */
using Xunit;

namespace ClaudeGatewayConfigurator.Tests;

public sealed class RuleTests
{
    [Fact]
    public async Task TheCliTargetIsActiveWithoutTheEditorButNotWithABrokenEditorConfiguration()
    {
        using var sandbox = new Sandbox();
        await sandbox.Service.ApplyAsync(Sandbox.Configuration(desktop: false));

        Assert.True(sandbox.Service.Inspect().Activated);

        Sandbox.Write(sandbox.Paths.VsCodeSettings, "{}");
        Assert.False(sandbox.Service.Inspect().Activated);
    }

    [Fact]
    public async Task AFailedApplyLeavesTheUserConnectionVariablesAlone()
    {
        using var sandbox = new Sandbox();
        sandbox.Environment.Set("ANTHROPIC_BASE_URL", Sandbox.Url);
        sandbox.Environment.Set("ANTHROPIC_AUTH_TOKEN", "the-user-token");
        Sandbox.Write(sandbox.Paths.ClaudeSettings, "not json");

        await Assert.ThrowsAsync<InvalidDataException>(
            () => sandbox.Service.ApplyAsync(Sandbox.Configuration(desktop: false)));

        Assert.Equal(Sandbox.Url, sandbox.Environment.Get("ANTHROPIC_BASE_URL"));
        Assert.Equal("the-user-token", sandbox.Environment.Get("ANTHROPIC_AUTH_TOKEN"));
    }
}
