/*
 * The machine policies the desktop app reads. A null value removes the policy; writing without
 * administrator rights throws UnauthorizedAccessException or SecurityException.
 */
namespace ClaudeGatewayConfigurator.Services;

public interface IClaudePolicyStore
{
    int? GetDword(string name);
    void SetDword(string name, int? value);
    string? GetString(string name);
    void SetString(string name, string? value);
}
