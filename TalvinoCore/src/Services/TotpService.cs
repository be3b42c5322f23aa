using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Talvino.Core.Services;

/// <summary>
/// RemainingSeconds lies between 1 and PeriodSeconds, and RemainingFraction is the share of the
/// period still left, above 0 and at most 1.
/// </summary>
public readonly record struct TotpCodeResult(
    string Code,
    int RemainingSeconds,
    int PeriodSeconds,
    double RemainingFraction);

public sealed class TotpService
{
    public const int DefaultPeriodSeconds = 30;
    public const int DefaultDigits = 6;

    /// <summary>
    /// Indexed by digit count; parsing allows only 6 to 8 digits and the default is 6, so indexes 0
    /// to 5 are never read.
    /// </summary>
    private static readonly int[] PowersOfTen = [1, 10, 100, 1_000, 10_000, 100_000, 1_000_000, 10_000_000, 100_000_000];

    public bool TryGenerateCode(string? secretOrUri, DateTimeOffset? utcNow, out TotpCodeResult result)
    {
        result = default;

        if (!TryParseInput(
                secretOrUri,
                out byte[] secretBytes,
                out int digits,
                out int period,
                out HashAlgorithmName algorithm))
        {
            return false;
        }

        try
        {
            DateTimeOffset now = utcNow ?? DateTimeOffset.UtcNow;
            long unixSeconds = now.ToUnixTimeSeconds();
            // Floor division places times before 1970 in the right step; for example, with period
            // 30, second -1 gives (-1-30+1)/30 = -1 rather than 0.
            long timeStep = unixSeconds >= 0
                ? unixSeconds / period
                : (unixSeconds - period + 1) / period;

            double periodMs = period * 1_000d;
            // The double modulo keeps the position within the period non-negative even for
            // negative times. For example, 65,000 ms with a 30,000 ms period is 5,000 ms in, which
            // leaves 25,000 ms, so 25 seconds and a fraction of about 0.83.
            double remainingMs = periodMs - ((now.ToUnixTimeMilliseconds() % periodMs) + periodMs) % periodMs;
            int remainingSeconds = Math.Clamp((int)Math.Ceiling(remainingMs / 1_000d), 1, period);
            double remainingFraction = Math.Clamp(remainingMs / periodMs, 0d, 1d);

            Span<byte> counter = stackalloc byte[8];
            // The step counter is hashed as 8 big-endian bytes.
            BinaryPrimitives.WriteInt64BigEndian(counter, timeStep);

            byte[] hash = ComputeHmac(algorithm, secretBytes, counter);
            try
            {
                // The low four bits of the last hash byte pick an offset from 0 to 15; even the
                // shortest hash here, SHA-1 at 20 bytes, keeps offset+3 in range.
                int offset = hash[^1] & 0x0F;
                // Masking the first byte with 0x7F clears the sign bit, so the 31-bit value is
                // never negative before the modulo.
                int binaryCode = ((hash[offset] & 0x7F) << 24)
                    | ((hash[offset + 1] & 0xFF) << 16)
                    | ((hash[offset + 2] & 0xFF) << 8)
                    | (hash[offset + 3] & 0xFF);

                int otp = binaryCode % PowersOfTen[digits];
                // Leading zeros are restored; for example, 1234 with 6 digits becomes 001234.
                string code = otp.ToString().PadLeft(digits, '0');

                result = new TotpCodeResult(code, remainingSeconds, period, remainingFraction);
                return true;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(hash);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>
    /// Uses the same parsing as TryGenerateCode, then wipes the decoded bytes at once.
    /// </summary>
    public bool IsValidSecret(string? secretOrUri)
    {
        if (!TryParseInput(
                secretOrUri,
                out byte[] secretBytes,
                out _,
                out _,
                out _))
        {
            return false;
        }

        CryptographicOperations.ZeroMemory(secretBytes);
        return true;
    }

    private static byte[] ComputeHmac(HashAlgorithmName algorithm, byte[] key, ReadOnlySpan<byte> counter)
    {
        if (algorithm == HashAlgorithmName.SHA256)
        {
            return HMACSHA256.HashData(key, counter);
        }

        if (algorithm == HashAlgorithmName.SHA512)
        {
            return HMACSHA512.HashData(key, counter);
        }

        // Any algorithm other than SHA-256 or SHA-512, including the default, uses SHA-1.
        return HMACSHA1.HashData(key, counter);
    }

    private static bool TryParseInput(
        string? input,
        out byte[] secretBytes,
        out int digits,
        out int period,
        out HashAlgorithmName algorithm)
    {
        secretBytes = [];
        digits = DefaultDigits;
        period = DefaultPeriodSeconds;
        algorithm = HashAlgorithmName.SHA1;

        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        string secretText = trimmed;

        // Only links have their parameters read; a bare secret keeps the defaults set above.
        if (trimmed.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri)
                || !string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Dictionary<string, string> query = ParseQueryString(uri.Query);
            if (!query.TryGetValue("secret", out string? encodedSecret) || string.IsNullOrWhiteSpace(encodedSecret))
            {
                return false;
            }

            secretText = encodedSecret;

            // A digits or period value that is not an integer is ignored and the default is kept,
            // but an integer out of range rejects the whole input.
            if (query.TryGetValue("digits", out string? digitsText) && int.TryParse(digitsText, out int parsedDigits))
            {
                if (parsedDigits is not (>= 6 and <= 8))
                {
                    return false;
                }

                digits = parsedDigits;
            }

            if (query.TryGetValue("period", out string? periodText) && int.TryParse(periodText, out int parsedPeriod))
            {
                if (parsedPeriod <= 0)
                {
                    return false;
                }

                period = parsedPeriod;
            }

            if (query.TryGetValue("algorithm", out string? algorithmText))
            {
                // Unknown names map to default, whose Name is null, and the check below turns that
                // into a failure.
                algorithm = algorithmText.ToUpperInvariant() switch
                {
                    "SHA1" => HashAlgorithmName.SHA1,
                    "SHA256" => HashAlgorithmName.SHA256,
                    "SHA512" => HashAlgorithmName.SHA512,
                    _ => default
                };

                if (string.IsNullOrEmpty(algorithm.Name))
                {
                    return false;
                }
            }
        }

        return TryDecodeBase32(secretText, out secretBytes);
    }

    private static Dictionary<string, string> ParseQueryString(string query)
    {
        Dictionary<string, string> parsed = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
        {
            return parsed;
        }

        // Uri.Query starts with '?'. Segments with no key before '=' are skipped, keys are
        // compared case-insensitively, and a repeated key keeps its last value.
        string[] segments = query.StartsWith('?') ? query[1..].Split('&', StringSplitOptions.RemoveEmptyEntries) : query.Split('&');
        foreach (string segment in segments)
        {
            int split = segment.IndexOf('=');
            if (split <= 0)
            {
                continue;
            }

            string key = Uri.UnescapeDataString(segment[..split]);
            string value = Uri.UnescapeDataString(segment[(split + 1)..]);
            parsed[key] = value;
        }

        return parsed;
    }

    private static bool TryDecodeBase32(string input, out byte[] bytes)
    {
        bytes = [];
        StringBuilder normalized = new(input.Length);

        foreach (char raw in input)
        {
            // Spaces, dashes and '=' padding are dropped wherever they appear, and letters are
            // upper-cased, so "mzxw 6===" decodes like "MZXW6".
            if (raw == ' ' || raw == '-' || raw == '=')
            {
                continue;
            }

            normalized.Append(char.ToUpperInvariant(raw));
        }

        if (normalized.Length == 0)
        {
            return false;
        }

        // Each character adds 5 bits, and a byte is emitted whenever 8 are buffered; fewer than 8
        // leftover bits at the end are dropped. For example, MZXW6 is 25 bits, which gives the
        // three bytes f, o, o with one bit unused.
        List<byte> output = new(normalized.Length * 5 / 8);
        int buffer = 0;
        int bitsLeft = 0;

        try
        {
            for (int i = 0; i < normalized.Length; i++)
            {
                int value;
                char c = normalized[i];

                if (c is >= 'A' and <= 'Z')
                {
                    value = c - 'A';
                }
                else if (c is >= '2' and <= '7')
                {
                    value = 26 + (c - '2');
                }
                else
                {
                    return false;
                }

                // Older bits shift off the top of the int, which does no harm because only the low
                // bitsLeft + 8 bits are read.
                buffer = (buffer << 5) | value;
                bitsLeft += 5;

                if (bitsLeft >= 8)
                {
                    bitsLeft -= 8;
                    output.Add((byte)((buffer >> bitsLeft) & 0xFF));
                }
            }

            // A single character gives only 5 bits and no byte, so it is rejected.
            if (output.Count == 0)
            {
                return false;
            }

            bytes = output.ToArray();
            return true;
        }
        finally
        {
            // On every exit, including an invalid character, this zeroes the collected bytes (the
            // returned array is a copy) and empties the builder.
            CollectionsMarshal.AsSpan(output).Clear();
            normalized.Clear();
        }
    }
}
