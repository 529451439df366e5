/*
 * The gateway address and key the desktop app is pointed at.
 */
namespace ClaudeGatewayConfigurator.Models;

public sealed record ClaudeDesktopLaunchOptions(string BaseUrl, string ApiKey);
