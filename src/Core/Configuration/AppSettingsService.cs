/*
 * Resolves the API and chat base addresses for the environment fixed at build time, and passes the
 * access token to and from TokenManager. Outside Local, a non-blank environment variable replaces
 * the built-in address. The API address comes back without a trailing slash and the chat address
 * with one.
 */
using System;
using System.Net.Http;
using Raven.Core.Services;

namespace Raven.Core.Configuration;

public static class AppSettingsService
{
    // Change deployment environment here.
    private const DeploymentEnvironment CurrentEnvironment = DeploymentEnvironment.Prod;

    private const string LocalApiBaseUrl = "http://localhost:8001";
    private const string LocalChatBaseUrl = "http://localhost:5173/";
    private const string BetaApiBaseUrl = "https://api.beta.appservice.example/";
    private const string BetaChatBaseUrl = "https://app.beta.appservice.example/";
    private const string ProdApiBaseUrl = "https://api.appservice.example/";
    private const string ProdChatBaseUrl = "https://app.appservice.example/";

    public static bool IsLocal => CurrentEnvironment == DeploymentEnvironment.Local;
    public static bool IsBeta => CurrentEnvironment == DeploymentEnvironment.Beta;
    public static bool IsProd => CurrentEnvironment == DeploymentEnvironment.Prod;
    public const int GhxChunkSize = 8192;

    public static string GetApiBaseUrl()
    {
        // Local builds skip the override and always use the local address.
        if (!IsLocal)
        {
            var envValue = GetEnvironmentUrl("RAVEN_API_BASE_URL");
            if (!string.IsNullOrWhiteSpace(envValue))
                return envValue.TrimEnd('/');
        }

        // Without an override each environment takes its own URL.
        return IsLocal ? LocalApiBaseUrl.TrimEnd('/') : IsBeta ? BetaApiBaseUrl.TrimEnd('/') : ProdApiBaseUrl.TrimEnd('/');
    }

    public static string GetChatBaseUrl()
    {
        if (!IsLocal)
        {
            var envValue = GetEnvironmentUrl("RAVEN_CHAT_BASE_URL");
            if (!string.IsNullOrWhiteSpace(envValue))
                return envValue.EndsWith("/") ? envValue : envValue + "/";
        }

        var url = IsLocal ? LocalChatBaseUrl : IsBeta ? BetaChatBaseUrl : ProdChatBaseUrl;
        return url.EndsWith("/") ? url : url + "/";
    }

    public static string GetAccessToken()
    {
        // A null token becomes an empty string, never null.
        return TokenManager.GetToken() ?? string.Empty;
    }

    public static void SetAccessToken(string token)
    {
        TokenManager.SetToken(token ?? string.Empty);
    }

    private static string GetEnvironmentUrl(string key)
    {
        // An unset variable and any exception while reading it both yield an empty string, which
        // the callers treat as no override.
        try
        {
            return System.Environment.GetEnvironmentVariable(key)?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
