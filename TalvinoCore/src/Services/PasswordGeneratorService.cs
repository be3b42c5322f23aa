/*
 * Random passwords from a cryptographic generator. Each chosen character class appears at least
 * once when the length allows; with no class chosen, lowercase letters are used.
 */
using System.Security.Cryptography;

namespace Talvino.Core.Services;

public sealed class PasswordGeneratorService
{
    private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
    private const string Digits = "0123456789";
    private const string Symbols = "!@#$%^&*()-_=+[]{};:,.?/";

    public string Generate(
        int length = 20,
        bool includeUppercase = true,
        bool includeLowercase = true,
        bool includeDigits = true,
        bool includeSymbols = true)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(length, 1);

        var classes = new List<string>();
        if (includeUppercase) classes.Add(Uppercase);
        if (includeLowercase) classes.Add(Lowercase);
        if (includeDigits) classes.Add(Digits);
        if (includeSymbols) classes.Add(Symbols);
        if (classes.Count == 0) classes.Add(Lowercase);

        var all = string.Concat(classes);
        var chars = new char[length];
        for (var i = 0; i < length; i++)
        {
            var pool = i < classes.Count ? classes[i] : all;
            chars[i] = pool[RandomNumberGenerator.GetInt32(pool.Length)];
        }

        // The one-per-class characters sit first until the shuffle moves them.
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }
}
