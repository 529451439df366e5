/*
 * The user's persistent environment variables, which programs started later inherit.
 */
namespace ClaudeGatewayConfigurator.Services;

public interface IUserEnvironment
{
    string? Get(string name);

    /// <summary>
    /// A null value removes the variable.
    /// </summary>
    void Set(string name, string? value);

    /// <summary>
    /// Tells running programs that the environment changed.
    /// </summary>
    void BroadcastChange();
}
