/*
 * One managed file: whether it existed before the first apply, where its original was copied, and
 * the SHA-256 of what the app last wrote, which tells whether the user changed it since.
 */
namespace ClaudeGatewayConfigurator.Models;

public sealed class ManagedFileState
{
    public bool ExistedBefore { get; set; }
    public string? OriginalBackupPath { get; set; }
    public string? ManagedSha256 { get; set; }
}
