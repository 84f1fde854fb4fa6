/*
 * Posts JSON payloads to the API base address taken from AppSettingsService, adding the current
 * access token as a Bearer header when one is set. Failures other than cancellation are logged
 * through OtelLogger with the request URL and then rethrown. The response is returned unchecked
 * and not disposed here, so the caller owns it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Raven.Core.Analytics;
using Raven.Core.Configuration;

namespace Raven.Core.Services;

public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _httpClient;

    public ApiClient(TimeSpan? timeout = null)
    {
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(AppSettingsService.GetApiBaseUrl())
        };
        // Without a timeout argument a request gives up after 10 seconds; HttpClient reports that
        // as a TaskCanceledException, which the catch below does not log.
        _httpClient.Timeout = timeout ?? TimeSpan.FromSeconds(10);
    }

    public async Task<HttpResponseMessage> PostJsonAsync(string relativePath, object payload, CancellationToken cancellationToken = default)
    {
        try
        {
            var json = JsonConvert.SerializeObject(payload);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, relativePath);
            request.Content = content;

            // The token is read on every call, so one set after construction applies to the next
            // request.
            var authToken = AppSettingsService.GetAccessToken();
            if (!string.IsNullOrWhiteSpace(authToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            return await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OtelLogger.LogError("ApiClient request failed: " + relativePath, ex, new Dictionary<string, string>
            {
                ["http.url"] = AppSettingsService.GetApiBaseUrl() + "/" + relativePath,
                ["code.function.name"] = nameof(PostJsonAsync)
            });
            // Rethrowing with throw; keeps the original stack trace.
            throw;
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
