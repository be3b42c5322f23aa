/*
 * Host helpers shared by the browser matcher and the browser save flow: the host of an entry URL,
 * which may be written without a scheme, and the primary label of a host ("mail.example.co.uk"
 * gives "example").
 */
namespace Talvino.Core.Services;

public static class AutoTypeMatcherService
{
    private static readonly HashSet<string> SecondLevelLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        "co", "com", "net", "org", "gov", "edu", "ac"
    };

    /// <summary>Lower-case host without a leading "www."; a URL without a scheme is read as https.</summary>
    public static bool TryExtractHost(string? url, out string host)
    {
        host = string.Empty;
        if (string.IsNullOrWhiteSpace(url)) return false;

        var trimmed = url.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "https://" + trimmed;
        }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal))
        {
            host = host[4..];
        }

        return host.Length > 0;
    }

    public static string ExtractPrimaryDomainLabel(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return string.Empty;

        var labels = host.Trim('.').Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length < 2) return labels.Length == 1 ? labels[0] : string.Empty;

        // "example.co.uk": the label before a two-letter country code and a generic second level.
        var index = labels.Length - 2;
        if (labels.Length >= 3 && labels[^1].Length == 2 && SecondLevelLabels.Contains(labels[^2]))
        {
            index = labels.Length - 3;
        }

        return labels[index];
    }
}
