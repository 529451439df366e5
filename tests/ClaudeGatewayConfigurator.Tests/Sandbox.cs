/*
 * A temporary user profile for one test: the configuration service built as the program builds it,
 * on three roots under a fresh folder, with the in-memory user environment and policy store.
 */
using System.Text.Json.Nodes;
using ClaudeGatewayConfigurator.Models;
using ClaudeGatewayConfigurator.Services;
using ClaudeGatewayConfigurator.Stubs;

namespace ClaudeGatewayConfigurator.Tests;

public sealed class Sandbox : IDisposable
{
    public const string Url = "https://gw.test";
    public const string Key = "sk-gateway-test-key-0123456789";

    public Sandbox()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each sandbox gets its own folder
        // and tests never share files.
        Root = Path.Combine(Path.GetTempPath(), "gateway-tests-" + Guid.NewGuid().ToString("N"));
        Paths = new ConfigurationPaths(
            Path.Combine(Root, "profile"),
            Path.Combine(Root, "roaming"),
            Path.Combine(Root, "local"));
        // Environment and Policies are property initializers, which run before the constructor
        // body, so the service receives the same instances that tests later inspect.
        Service = new ClaudeConfigurationService(Paths, Environment, Policies);
    }

    public string Root { get; }
    public ConfigurationPaths Paths { get; }
    public MemoryUserEnvironment Environment { get; } = new();
    public MemoryClaudePolicyStore Policies { get; } = new();
    public ClaudeConfigurationService Service { get; }
    /// <summary>
    /// Builds a new repository on every access, each pointing at the sandbox's state file.
    /// </summary>
    public StateRepository States => new(Paths.StateFile);

    public static GatewayConfiguration Configuration(bool desktop = true, bool cli = true) => new()
    {
        BaseUrl = Url,
        ApiKey = Key,
        ClaudeDesktopEnabled = desktop,
        ClaudeCodeEnabled = cli
    };

    public static void Write(string path, string text)
    {
        // Creates all missing parent folders under the fresh root, so nested paths can be written
        // directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Throws if the file is missing or its top-level value is not a JSON object.
    /// </summary>
    public static JsonObject Json(string path) => JsonNode.Parse(File.ReadAllText(path))!.AsObject();

    public void Dispose()
    {
        // Skips deletion when nothing was written, since deleting a missing folder throws.
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, recursive: true);
        }
    }
}
