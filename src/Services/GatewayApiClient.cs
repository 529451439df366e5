/*
 * Talks to the gateway. NormalizeBaseUrl checks the address the user typed before anything is
 * written; TestAsync lists the gateway's models with the key and turns every failure into a result
 * with a message instead of an exception.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using ClaudeGatewayConfigurator.Models;

namespace ClaudeGatewayConfigurator.Services;

public sealed class GatewayApiClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Trims the address and drops trailing slashes; only absolute http and https addresses pass.
    /// </summary>
    public static string NormalizeBaseUrl(string baseUrl)
    {
        var trimmed = (baseUrl ?? string.Empty).Trim();
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("Informe um endereço de gateway válido, começando com http:// ou https://.");
        }

        return trimmed.TrimEnd('/');
    }

    public async Task<GatewayTestResult> TestAsync(string baseUrl, string apiKey)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, NormalizeBaseUrl(baseUrl) + "/v1/models");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (apiKey ?? string.Empty).Trim());
        request.Headers.Add("anthropic-version", "2023-06-01");
        try
        {
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return new GatewayTestResult(
                    false,
                    $"O gateway recusou a consulta (HTTP {(int)response.StatusCode} {response.ReasonPhrase}). Verifique a chave de API.");
            }

            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var count = document.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array
                ? data.GetArrayLength()
                : 0;
            return new GatewayTestResult(true, $"Gateway conectado: {count} modelo(s) disponível(is).");
        }
        catch (TaskCanceledException)
        {
            return new GatewayTestResult(false, "O gateway não respondeu a tempo.");
        }
        catch (HttpRequestException exception)
        {
            return new GatewayTestResult(false, "Não foi possível conectar ao gateway: " + exception.Message);
        }
        catch (JsonException)
        {
            return new GatewayTestResult(false, "O gateway respondeu, mas a lista de modelos não é um JSON válido.");
        }
    }
}
