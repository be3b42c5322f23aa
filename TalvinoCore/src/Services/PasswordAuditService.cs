/*
 * The security audit. The local part flags weak passwords (shorter than 10 characters, or fewer
 * than three character classes), passwords shared with other entries changed within the reuse
 * window of each other, and passwords unchanged for a year or more. The breach check asks the
 * Have I Been Pwned range service by k-anonymity: only the first five hex digits of each SHA-1
 * hash leave the machine, and counts come back keyed by the full hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class PasswordAuditService
{
    public const int MinStrongLength = 10;
    public const int OldAfterDays = 365;
    public const string BreachRangeBaseAddress = "https://api.pwnedpasswords.com/range/";

    public PasswordAuditSummary RunLocalAudit(
        IReadOnlyList<VaultEntry> entries,
        IReadOnlyDictionary<string, int>? breachCountsBySha1 = null,
        int reuseWindowDays = OldAfterDays,
        DateTimeOffset? breachCheckedAt = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var now = DateTimeOffset.UtcNow;
        var withPasswords = entries.Where(e => !string.IsNullOrEmpty(e.Password)).ToList();
        var byPassword = withPasswords.ToLookup(e => e.Password, StringComparer.Ordinal);
        var results = new List<PasswordAuditEntryResult>(withPasswords.Count);
        foreach (var entry in withPasswords)
        {
            var weakReason = GetWeakReason(entry.Password);
            var reusedWith = byPassword[entry.Password]
                .Where(o => o.Id != entry.Id
                    && Math.Abs((o.UpdatedAt - entry.UpdatedAt).TotalDays) <= reuseWindowDays)
                .Select(o => o.Title)
                .ToList();
            var ageDays = Math.Max(0, (int)(now - entry.UpdatedAt).TotalDays);
            int? breachCount = null;
            if (breachCheckedAt is not null)
            {
                breachCount = breachCountsBySha1?.GetValueOrDefault(Sha1Hex(entry.Password)) ?? 0;
            }

            results.Add(new PasswordAuditEntryResult(
                entry.Id,
                entry.Title,
                entry.Username,
                weakReason.Length > 0,
                weakReason,
                reusedWith.Count > 0,
                reusedWith.Count,
                reusedWith,
                ageDays >= OldAfterDays,
                ageDays,
                breachCount));
        }

        return new PasswordAuditSummary { Results = results, LocalAuditAt = now, BreachCheckAt = breachCheckedAt };
    }

    /// <summary>
    /// Breach counts keyed by upper-case SHA-1 hex, for the hashes the service knows. A null
    /// <paramref name="httpClient"/> gets a client of its own.
    /// </summary>
    public async Task<Dictionary<string, int>> CheckBreachesAsync(
        IReadOnlyList<VaultEntry> entries,
        HttpClient? httpClient,
        IProgress<(int Checked, int Total)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var hashes = entries.Where(e => !string.IsNullOrEmpty(e.Password)).Select(e => Sha1Hex(e.Password)).ToHashSet();
        var prefixes = hashes.Select(h => h[..5]).Distinct().ToList();
        var found = new Dictionary<string, int>(StringComparer.Ordinal);
        using var ownClient = httpClient is null ? new HttpClient() : null;
        var client = httpClient ?? ownClient!;

        progress?.Report((0, prefixes.Count));
        for (var i = 0; i < prefixes.Count; i++)
        {
            var prefix = prefixes[i];
            var body = await client.GetStringAsync(BreachRangeBaseAddress + prefix, cancellationToken).ConfigureAwait(false);
            foreach (var line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var colon = line.IndexOf(':');
                if (colon <= 0) continue;
                var hash = prefix + line[..colon].ToUpperInvariant();
                if (hashes.Contains(hash) && int.TryParse(line[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) && count > 0)
                {
                    found[hash] = count;
                }
            }

            progress?.Report((i + 1, prefixes.Count));
        }

        return found;
    }

    private static string GetWeakReason(string password)
    {
        if (password.Length < MinStrongLength)
        {
            return Strings.Format("Audit_TooShort", password.Length, MinStrongLength);
        }

        var classes = (password.Any(char.IsUpper) ? 1 : 0)
            + (password.Any(char.IsLower) ? 1 : 0)
            + (password.Any(char.IsDigit) ? 1 : 0)
            + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        return classes < 3 ? Strings.Get("Audit_FewCharacterKinds") : string.Empty;
    }

    private static string Sha1Hex(string password)
        => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password)));
}
