/*
 * Exercises each Core service directly, as the app would call it, with no view model or files
 * except one temporary CSV. Key derivation runs with FastKdf throughout. CryptoService feeds key,
 * salt and envelope data into the vault, QR and duress-slot paths. QuickUnlockService keeps its
 * own PIN attempt state inside the protection object it returns. Each test builds its own inputs,
 * so the tests are independent of each other.
 */
using System.Security.Cryptography;
using Talvino.Core.Models;
using Talvino.Core.Services;

namespace Talvino.Tests;

/// <summary>One test per Core job, through the services as the app calls them.</summary>
public class CoreJobTests
{
    /// <summary>
    /// One pass over 1024 KB with one thread keeps each key derivation cheap. It is internal so
    /// MainViewModelJobTests reuses it for PIN protection.
    /// </summary>
    internal static readonly KdfParameters FastKdf = new() { MemorySizeKb = 1024, Iterations = 1, DegreeOfParallelism = 1 };

    [Fact]
    public void Vault_encrypts_and_unlocks_primary_and_duress_slots()
    {
        var crypto = new CryptoService();
        var salt = crypto.GenerateSalt();
        var key = crypto.DeriveKey("correct horse battery", salt, FastKdf);
        var duressSalt = crypto.GenerateSalt();
        var duressKey = crypto.DeriveKey("duress password!", duressSalt, FastKdf);
        var decoy = new VaultData { Entries = [new VaultEntry { Title = "Decoy" }] };
        // The decoy vault is sealed under its own key and salt into a secondary slot. That slot is
        // then embedded in the primary envelope below.
        var slot = crypto.EncryptSecondarySlot(decoy, duressKey, duressSalt, FastKdf, 3);
        var data = new VaultData { Entries = [new VaultEntry { Title = "Bank", Password = "s3cret" }] };

        var envelope = crypto.EncryptVault(data, key, salt, FastKdf, slot);

        // The same envelope answers both passwords. The slot kind tells which one opened it, and
        // the primary result also hands back the derived key.
        var primary = crypto.UnlockWithPassword(envelope, "correct horse battery");
        Assert.Equal(VaultSlotKind.Primary, primary.SlotKind);
        Assert.Equal("s3cret", Assert.Single(primary.Data.Entries).Password);
        Assert.Equal(key, primary.Key);
        var duress = crypto.UnlockWithPassword(envelope, "duress password!");
        Assert.Equal(VaultSlotKind.Duress, duress.SlotKind);
        Assert.Equal("Decoy", Assert.Single(duress.Data.Entries).Title);
        // A password matching neither slot fails AES-GCM tag verification, which surfaces as this
        // exception rather than an empty result.
        Assert.Throws<AuthenticationTagMismatchException>(() => crypto.UnlockWithPassword(envelope, "wrong password"));
    }

    [Fact]
    public void Pin_unlock_returns_the_vault_key_and_wipes_after_five_failures()
    {
        var service = new QuickUnlockService();
        var vaultKey = RandomNumberGenerator.GetBytes(32);
        // The PIN protection wraps the 32-byte vault key. A correct PIN must give back those exact
        // bytes.
        var pin = service.CreatePinProtection("246810", vaultKey, FastKdf);

        var ok = service.TryUnlockWithPin("246810", pin);
        Assert.True(ok.Success);
        Assert.Equal(vaultKey, ok.VaultKey);

        // Starts from the successful result only so the variable is assigned before the loop.
        PinUnlockResult last = ok;
        // MaxPinAttempts wrong PINs in a row trigger the wipe on the last attempt.
        for (var i = 0; i < QuickUnlockService.MaxPinAttempts; i++)
        {
            last = service.TryUnlockWithPin("000000", pin);
        }

        Assert.True(last.WipedDueToMaxAttempts);
        // After the wipe, even the correct PIN no longer unlocks.
        Assert.False(service.TryUnlockWithPin("246810", pin).Success);
    }

    [Fact]
    public void Duress_starter_vault_has_two_groups_and_four_generated_entries()
    {
        var vault = new DuressVaultStarterService().CreateStarterVault();

        Assert.Equal(2, vault.Groups.Count);
        Assert.Equal(4, vault.Entries.Count);
        Assert.All(vault.Entries, e =>
        {
            // Every generated entry must point at one of the two generated groups, and each gets a
            // 16-character password.
            Assert.Contains(vault.Groups, g => g.Id == e.GroupId);
            Assert.Equal(16, e.Password.Length);
        });
    }

    [Fact]
    public async Task Csv_import_builds_entries_in_groups()
    {
        var path = Path.Combine(Path.GetTempPath(), $"talvino-{Guid.NewGuid():N}.csv");
        // This header row is what format detection recognizes as Bitwarden. Both rows share the
        // folder "Work".
        await File.WriteAllTextAsync(path,
            "folder,favorite,type,name,notes,fields,reprompt,login_uri,login_username,login_password,login_totp\n" +
            "Work,,login,Mail,,,,https://mail.example.com,ann,pa55word,\n" +
            "Work,1,login,Wiki,note,,,https://wiki.example.com,bob,secret,\n");
        // The finally block removes the temporary file even when an assertion fails.
        try
        {
            var service = new CsvImportService();
            var inspection = await service.InspectCsvFileAsync(path);
            // Building from the suggested mapping is the same path the app takes when the user
            // accepts the detected columns.
            var vault = service.BuildVaultData(inspection, inspection.SuggestedMapping);

            Assert.Equal(CsvSourceFormat.Bitwarden, inspection.DetectedFormat);
            // The repeated folder name yields one group, not one per row.
            var group = Assert.Single(vault.Groups);
            Assert.Equal("Work", group.Name);
            Assert.Equal(["Mail", "Wiki"], vault.Entries.Select(e => e.Title));
            Assert.All(vault.Entries, e => Assert.Equal(group.Id, e.GroupId));
            // Entries keep row order, so index 1 is the Wiki row.
            Assert.Equal("secret", vault.Entries[1].Password);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Qr_payload_survives_png_render_and_scan()
    {
        var crypto = new CryptoService();
        var qr = new QrEntryService(crypto);
        var salt = crypto.GenerateSalt();
        var key = crypto.DeriveKey("qr export password", salt, FastKdf);
        var entry = new VaultEntry { Title = "Router", Username = "admin", Password = "Rout3r!" };

        // Full mode puts the whole entry, including its password, into the encrypted payload.
        var payload = qr.EncryptEntryToPayload(entry, key, salt, FastKdf, mode: QrExportMode.Full);
        var png = qr.GenerateQrPng(payload);
        // Decoding the rendered PNG must recover exactly one envelope. That envelope then decrypts
        // with the ordinary vault decryption and the same key.
        var envelope = Assert.Single(qr.DecodeEnvelopesFromImage(png));

        var imported = Assert.Single(crypto.DecryptVault(envelope, key).Entries);
        // The entry keeps its Id through export, so an import can recognize it.
        Assert.Equal(entry.Id, imported.Id);
        Assert.Equal("Rout3r!", imported.Password);
    }

    [Fact]
    public void Totp_matches_the_rfc_6238_vector()
    {
        var ok = new TotpService().TryGenerateCode(
            "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ", DateTimeOffset.FromUnixTimeSeconds(59), out var result);

        Assert.True(ok);
        Assert.Equal("287082", result.Code);
        // With the standard 30-second step, time 59 s sits one second before the boundary at 60 s.
        Assert.Equal(1, result.RemainingSeconds);
    }

    [Fact]
    public void Auto_type_default_sequence_types_username_tab_password_enter()
    {
        var entry = new VaultEntry { Username = "ann", Password = "pw" };

        var actions = new AutoTypeSequenceParser().Parse(entry);

        // An entry with no custom sequence gets username, Tab, password, Enter.
        Assert.Equal(
            [AutoTypeAction.TypeText("ann"), AutoTypeAction.SendKey(AutoTypeKey.Tab), AutoTypeAction.TypeText("pw"), AutoTypeAction.SendKey(AutoTypeKey.Enter)],
            actions);
    }

    [Fact]
    public void Url_match_ranks_same_host_before_subdomain_and_primary_domain()
    {
        var entries = new[]
        {
            new VaultEntry { Title = "Other", Url = "https://other.org" },
            new VaultEntry { Title = "Shop", Url = "shop.example.co.uk" },
            new VaultEntry { Title = "Login", Url = "https://login.example.com/path" },
            new VaultEntry { Title = "Exact", Url = "https://www.example.com" }
        };

        // other.org shares no part of the page's domain and is left out. Results are ordered by
        // descending score.
        var matches = new BrowserUrlMatcherService().FindMatches("https://example.com/signin", null, entries);

        Assert.Equal(["Exact", "Login", "Shop"], matches.Select(m => m.Title));
        // The www host counts as the same host (100), a subdomain scores 85, and the same name
        // under another suffix scores 70.
        Assert.Equal([100, 85, 70], matches.Select(m => m.Score));
    }

    [Fact]
    public void Auto_type_matches_window_by_pattern_title_or_url_label_and_skips_disabled_entries()
    {
        var entries = new[]
        {
            new VaultEntry { Title = "Pattern", AutoTypeWindowTitlePattern = "*Bank?Portal*" },
            new VaultEntry { Title = "Pattern elsewhere", Url = "https://mybank.com", AutoTypeWindowTitlePattern = "Other*" },
            new VaultEntry { Title = "By URL", Url = "login.mybank.co.uk" },
            new VaultEntry { Title = "Mail" },
            new VaultEntry { Title = "Disabled", Url = "https://mybank.com", AutoTypeEnabled = false }
        };

        // The wildcard pattern matches because ? stands for the space in "Bank Portal". "Pattern
        // elsewhere" has a pattern that does not match, so its URL is not consulted. "By URL"
        // matches because the label "mybank" appears in the title. Mail has neither a pattern nor
        // a URL, and Disabled is skipped.
        var matches = new AutoTypeMatcherService().FindMatches(new AutoTypeContext("MyBank Bank Portal - Browser", "browser"), entries);

        Assert.Equal(["Pattern", "By URL"], matches.Select(m => m.Entry.Title));
        // An empty window title matches nothing, even for the pattern entry.
        Assert.Empty(new AutoTypeMatcherService().FindMatches(new AutoTypeContext("", "browser"), entries));
    }

    [Fact]
    public void Template_resolves_custom_type_and_applies_its_fields()
    {
        var service = new EntryTemplateService();
        var custom = new EntryTemplate { Id = "wifi", Name = "Wi-Fi", Fields = [new EntryTemplateField { Name = "SSID" }] };
        var vault = new VaultData { CustomTemplates = [custom] };
        var entry = new VaultEntry();

        // The id lookup ignores case, so "WIFI" finds the "wifi" template. Applying it sets the
        // type and copies its fields.
        service.ApplyTemplate(entry, service.ResolveTemplate(vault, "WIFI"));

        Assert.Equal("wifi", entry.EntryType);
        Assert.Equal("SSID", Assert.Single(entry.CustomFields).Name);
        // An unknown id falls back to the default template instead of failing.
        Assert.Equal(EntryTemplateService.DefaultTemplateId, service.ResolveTemplate(vault, "unknown").Id);
    }

    [Fact]
    public void Generator_uses_every_chosen_class_and_only_those()
    {
        // A 12-character password without symbols must still hold at least one uppercase letter,
        // one lowercase letter and one digit.
        var password = new PasswordGeneratorService().Generate(length: 12, includeSymbols: false);

        Assert.Equal(12, password.Length);
        Assert.Contains(password, char.IsUpper);
        Assert.Contains(password, char.IsLower);
        Assert.Contains(password, char.IsDigit);
        Assert.All(password, c => Assert.True(char.IsLetterOrDigit(c)));
    }
}
