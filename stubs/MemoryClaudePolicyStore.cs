/*
 * Stand-in for the desktop app's policy registry (HKLM\SOFTWARE\Policies\Claude): DWORD and string
 * policies held in dictionaries. With RefuseWrites set, every write throws
 * UnauthorizedAccessException, as HKLM does without administrator rights.
 */
using ClaudeGatewayConfigurator.Services;

namespace ClaudeGatewayConfigurator.Stubs;

public sealed class MemoryClaudePolicyStore : IClaudePolicyStore
{
    private readonly Dictionary<string, int> _dwords = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);

    public bool RefuseWrites { get; set; }

    public int? GetDword(string name) => _dwords.TryGetValue(name, out var value) ? value : null;

    public void SetDword(string name, int? value)
    {
        RefuseIfAsked();
        if (value is null)
        {
            _dwords.Remove(name);
        }
        else
        {
            _dwords[name] = value.Value;
        }
    }

    public string? GetString(string name) => _strings.GetValueOrDefault(name);

    public void SetString(string name, string? value)
    {
        RefuseIfAsked();
        if (value is null)
        {
            _strings.Remove(name);
        }
        else
        {
            _strings[name] = value;
        }
    }

    private void RefuseIfAsked()
    {
        if (RefuseWrites)
        {
            throw new UnauthorizedAccessException("Acesso negado às políticas do computador.");
        }
    }
}
