/*
 * Ranks vault entries for a browser tab. When search text is given, every entry whose title,
 * username or URL contains it is kept and scored by URL closeness to the tab, or 50 if there is no
 * closeness. Without search text, only entries related to the tab's http or https host are kept:
 * 100 for the same host, 85 for a parent or subdomain, 70 for a shared primary domain label.
 * Results are sorted by score, then by title, and cut to maxResults.
 */
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class BrowserUrlMatcherService
{
    public IReadOnlyList<BrowserMatchItem> FindMatches(
        string? tabUrl,
        string? query,
        IEnumerable<VaultEntry> entries,
        int maxResults = 25)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var normalizedQuery = query?.Trim() ?? string.Empty;
        // Only http and https tabs yield a host; for any other tab with no search text, the result
        // is empty.
        var hasTabHost = TryExtractHttpHost(tabUrl, out var tabHost);
        var tabPrimaryDomain = hasTabHost
            ? AutoTypeMatcherService.ExtractPrimaryDomainLabel(tabHost)
            : string.Empty;

        var matches = new List<BrowserMatchItem>();

        foreach (var entry in entries)
        {
            if (normalizedQuery.Length > 0)
            {
                if (!MatchesQuery(entry, normalizedQuery))
                {
                    continue;
                }

                // A search hit never drops out: a zero URL score is raised to 50, and its reason
                // is always "SearchQuery".
                var queryScore = hasTabHost ? ScoreUrlMatch(entry.Url, tabHost, tabPrimaryDomain).Score : 50;
                matches.Add(ToMatchItem(entry, queryScore > 0 ? queryScore : 50, "SearchQuery"));
                continue;
            }

            if (!hasTabHost) continue;

            var (score, reason) = ScoreUrlMatch(entry.Url, tabHost, tabPrimaryDomain);
            if (score <= 0) continue;

            matches.Add(ToMatchItem(entry, score, reason));
        }

        // Ties are broken by title ignoring case. A maxResults of zero or less still allows one
        // result.
        return matches
            .OrderByDescending(m => m.Score)
            .ThenBy(m => m.Title, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, maxResults))
            .ToList();
    }

    internal static bool TryExtractHttpHost(string? url, out string host)
    {
        host = string.Empty;
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsedUri)) return false;

        if (!parsedUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !parsedUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(parsedUri.Host)) return false;

        host = parsedUri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? parsedUri.Host[4..]
            : parsedUri.Host;

        return host.Length > 0;
    }

    private static (int Score, string Reason) ScoreUrlMatch(string? entryUrl, string tabHost, string tabPrimaryDomain)
    {
        if (!AutoTypeMatcherService.TryExtractHost(entryUrl, out var entryHost))
        {
            return (0, string.Empty);
        }

        if (entryHost.Equals(tabHost, StringComparison.OrdinalIgnoreCase))
        {
            return (100, "ExactHost");
        }

        if (IsSubdomainOrParent(entryHost, tabHost))
        {
            return (85, "RelatedHost");
        }

        // The primary label must be at least three characters long before a shared label counts as
        // a match.
        if (tabPrimaryDomain.Length >= 3 &&
            AutoTypeMatcherService.ExtractPrimaryDomainLabel(entryHost)
                .Equals(tabPrimaryDomain, StringComparison.OrdinalIgnoreCase))
        {
            return (70, "PrimaryDomain");
        }

        return (0, string.Empty);
    }

    /// <summary>
    /// The leading dot stops "notexample.com" from relating to "example.com". "login.example.com"
    /// and "example.com" match in either order.
    /// </summary>
    private static bool IsSubdomainOrParent(string hostA, string hostB)
        => hostA.EndsWith("." + hostB, StringComparison.OrdinalIgnoreCase)
           || hostB.EndsWith("." + hostA, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive substring search over title, username and URL only; the password and TOTP
    /// secret are never searched.
    /// </summary>
    private static bool MatchesQuery(VaultEntry entry, string query)
        => entry.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
           || entry.Username.Contains(query, StringComparison.OrdinalIgnoreCase)
           || entry.Url.Contains(query, StringComparison.OrdinalIgnoreCase);

    private static BrowserMatchItem ToMatchItem(VaultEntry entry, int score, string reason)
        => new()
        {
            Id = entry.Id,
            Title = entry.Title,
            Username = entry.Username,
            Url = entry.Url,
            HasTotp = !string.IsNullOrWhiteSpace(entry.TotpSecret),
            RequiresReprompt = entry.RequireMasterPasswordReprompt,
            Score = score,
            MatchReason = reason
        };
}
