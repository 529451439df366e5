/*
 * Loads and saves the persisted state as indented JSON in one file. A missing file gives a new,
 * empty state.
 */
using System.IO;
using System.Text.Json;
using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

public sealed class StateRepository
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _path;

    public StateRepository(string path)
    {
        _path = path;
    }

    public PersistedState Load()
    {
        if (!File.Exists(_path))
        {
            return new PersistedState();
        }

        return JsonSerializer.Deserialize<PersistedState>(File.ReadAllText(_path), Options)
            ?? new PersistedState();
    }

    public void Save(PersistedState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(state, Options));
    }
}
