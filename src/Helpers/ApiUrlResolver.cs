/*
 * Picks an API base address and reduces it to a bare host root. The BOTTLEPOS_API_BASE_URL
 * environment variable wins over the configured value, which wins over the fallback, and blank
 * values are skipped.
 */
using System;

namespace OBRENEX.Helpers
{
    public static class ApiUrlResolver
    {
        public static string ResolveBaseUrl(string? configuredUrl = null, string? fallbackUrl = null)
        {
            var envUrl = Environment.GetEnvironmentVariable("BOTTLEPOS_API_BASE_URL");
            var raw = !string.IsNullOrWhiteSpace(envUrl)
                ? envUrl
                : !string.IsNullOrWhiteSpace(configuredUrl)
                    ? configuredUrl
                    : fallbackUrl;

            return Normalize(raw);
        }

        public static string Normalize(string? baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return string.Empty;
            }

            baseUrl = baseUrl.Trim().TrimEnd('/');

            if (baseUrl.EndsWith("/public/api", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = baseUrl[..^"/public/api".Length];
            }
            else if (baseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = baseUrl[..^"/api".Length];
            }

            return baseUrl.TrimEnd('/');
        }
    }
}
