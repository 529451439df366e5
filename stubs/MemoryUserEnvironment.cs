/*
 * Stand-in for the Windows user environment (HKCU\Environment): the persistent variables held in a
 * dictionary, for running the configuration service where there is no registry.
 */
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator.Stubs;

public sealed class MemoryUserEnvironment : IUserEnvironment
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public string? Get(string name) => _values.GetValueOrDefault(name);

    public void Set(string name, string? value)
    {
        if (value is null)
        {
            _values.Remove(name);
        }
        else
        {
            _values[name] = value;
        }
    }

    public void BroadcastChange()
    {
    }
}
