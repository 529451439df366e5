/*
 * The outcome of a gateway test, with the message shown to the user.
 */
namespace ClaudeGatewayConfigurator.Models;

public sealed record GatewayTestResult(bool Success, string Message);
