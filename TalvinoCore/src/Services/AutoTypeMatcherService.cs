/*
 * Host helpers shared by the browser matcher and the browser save flow: the host of an entry URL,
 * which may be written without a scheme, and the primary label of a host ("mail.example.co.uk"
 * gives "example"). FindMatches picks the entries that fit the window an auto-type hotkey was
 * pressed in.
 */
using System.Text.RegularExpressions;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

/// <summary>The foreground window at the moment an auto-type hotkey was pressed.</summary>
public sealed record AutoTypeContext(string WindowTitle, string ProcessName);

public sealed record AutoTypeMatch(VaultEntry Entry);

public sealed class AutoTypeMatcherService
{
    /// <summary>
    /// Entries with auto-type on whose window pattern (* and ? wildcards, case ignored) matches the
    /// whole window title; an entry without a pattern matches when the window title contains its
    /// title or the primary label of its URL's host.
    /// </summary>
    public IReadOnlyList<AutoTypeMatch> FindMatches(AutoTypeContext context, IEnumerable<VaultEntry> entries)
    {
        var windowTitle = context.WindowTitle ?? string.Empty;
        var matches = new List<AutoTypeMatch>();
        if (windowTitle.Length == 0) return matches;

        foreach (var entry in entries)
        {
            if (!entry.AutoTypeEnabled) continue;
            if (!string.IsNullOrWhiteSpace(entry.AutoTypeWindowTitlePattern))
            {
                var pattern = "^" + Regex.Escape(entry.AutoTypeWindowTitlePattern.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                if (Regex.IsMatch(windowTitle, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                    matches.Add(new AutoTypeMatch(entry));
                continue;
            }

            var label = TryExtractHost(entry.Url, out var host) ? ExtractPrimaryDomainLabel(host) : string.Empty;
            if ((label.Length > 0 && windowTitle.Contains(label, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(entry.Title) && windowTitle.Contains(entry.Title.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                matches.Add(new AutoTypeMatch(entry));
            }
        }

        return matches;
    }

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
