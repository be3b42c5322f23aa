/*
 * Builds a decoy vault with two localized groups and four sample entries: three everyday logins on
 * example.com addresses and one home Wi-Fi entry. Each call creates new groups and entries, and
 * every sample password comes from the injected PasswordGeneratorService. All timestamps are set
 * back from a single current UTC instant, so the entries look as if they were made and edited at
 * different times in the past.
 */
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

/// <summary>
/// Minimal OPSEC starter vault — non-sensitive samples.
/// </summary>
public sealed class DuressVaultStarterService
{
    /// <summary>
    /// Source of every sample password. It is set once in the constructor and reused for all four
    /// entries.
    /// </summary>
    private readonly PasswordGeneratorService _passwordGenerator;

    /// <summary>
    /// The generator is optional; without one, the service makes its own default
    /// PasswordGeneratorService.
    /// </summary>
    public DuressVaultStarterService(PasswordGeneratorService? passwordGenerator = null)
    {
        _passwordGenerator = passwordGenerator ?? new PasswordGeneratorService();
    }

    /// <summary>
    /// Returns a new VaultData on each call, and each password is generated during that call, so
    /// two calls give different passwords. Each entry links to its group through the group's Id.
    /// </summary>
    public VaultData CreateStarterVault()
    {
        // Captured once so that every offset below is measured from the same instant. For example,
        // the home mail entry is created 42 days and updated 12 days before this moment.
        var now = DateTimeOffset.UtcNow;

        // Group names are looked up through Strings.Get at call time. SortIndex puts the everyday
        // group before the Wi-Fi group.
        var everyday = new VaultGroup { Name = Strings.Get("Duress_GroupEveryday"), SortIndex = 0 };
        var network = new VaultGroup { Name = Strings.Get("Duress_GroupHomeWifi"), SortIndex = 1 };

        return new VaultData
        {
            Groups = [everyday, network],
            Entries =
            [
                new VaultEntry
                {
                    // The Id is read from the group object built above, so the groups must exist
                    // before the entries. SortIndex counts from 0 within each group, which is why
                    // the Wi-Fi entry is also 0.
                    GroupId = everyday.Id,
                    Title = Strings.Get("Duress_EntryHomeMail"),
                    Username = "contact.home@example.com",
                    Password = _passwordGenerator.Generate(
                        length: 16,
                        includeUppercase: true,
                        includeLowercase: true,
                        includeDigits: true,
                        includeSymbols: true),
                    Url = "https://mail.example.com",
                    SortIndex = 0,
                    CreatedAt = now.AddDays(-42),
                    UpdatedAt = now.AddDays(-12)
                },
                new VaultEntry
                {
                    GroupId = everyday.Id,
                    Title = Strings.Get("Duress_EntryOnlineShopping"),
                    Username = "alex.smith@example.com",
                    Password = _passwordGenerator.Generate(
                        length: 16,
                        includeUppercase: true,
                        includeLowercase: true,
                        includeDigits: true,
                        includeSymbols: true),
                    Url = "https://shop.example.com",
                    SortIndex = 1,
                    CreatedAt = now.AddDays(-30),
                    UpdatedAt = now.AddDays(-5)
                },
                new VaultEntry
                {
                    GroupId = everyday.Id,
                    Title = Strings.Get("Duress_EntryStreamingTv"),
                    Username = "alex.smith@example.com",
                    Password = _passwordGenerator.Generate(
                        length: 16,
                        includeUppercase: true,
                        includeLowercase: true,
                        includeDigits: true,
                        includeSymbols: true),
                    Url = "https://tv.example.com",
                    SortIndex = 2,
                    CreatedAt = now.AddDays(-20),
                    UpdatedAt = now.AddDays(-20)
                },
                new VaultEntry
                {
                    GroupId = network.Id,
                    Title = Strings.Get("Duress_EntryHomeWifi"),
                    Username = "Home_5G",
                    Password = _passwordGenerator.Generate(
                        length: 16,
                        includeUppercase: true,
                        includeLowercase: true,
                        includeDigits: true,
                        includeSymbols: true),
                    Notes = Strings.Get("Duress_EntryHomeWifiNotes"),
                    SortIndex = 0,
                    CreatedAt = now.AddDays(-60),
                    UpdatedAt = now.AddDays(-60)
                }
            ]
        };
    }
}
