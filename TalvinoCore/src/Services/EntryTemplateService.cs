/*
 * Supplies five built-in entry templates, which are rebuilt with localized names on every call,
 * and merges them with a vault's custom templates. It resolves an entry's type string to a
 * template: built-ins are searched first, then custom templates, and the login template is the
 * fallback. Applying a template sets the entry's EntryType and adds empty placeholders for
 * template fields the entry lacks. The static helpers make copies of custom fields and templates.
 */
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class EntryTemplateService
{
    /// <summary>
    /// Id of the login template. ApplyTemplate stores null instead of this id.
    /// </summary>
    public const string DefaultTemplateId = "login";

    /// <summary>
    /// Creates a new list of new template objects on each call, so changing a result never affects
    /// later calls. Login must stay first, because ResolveTemplate falls back to index 0.
    /// </summary>
    private static IReadOnlyList<EntryTemplate> CreateBuiltInTemplates() =>
    [
        new EntryTemplate
        {
            Id = DefaultTemplateId,
            Name = Strings.Get("Template_Login"),
            ShowUsername = true,
            ShowPassword = true,
            ShowUrl = true,
            ShowTotp = true,
            IsBuiltIn = true
        },
        new EntryTemplate
        {
            Id = "card",
            Name = Strings.Get("Template_Card"),
            ShowUsername = false,
            ShowPassword = false,
            ShowUrl = false,
            ShowTotp = false,
            IsBuiltIn = true,
            Fields =
            [
                new EntryTemplateField { Name = Strings.Get("TemplateField_CardNumber"), IsHidden = false },
                new EntryTemplateField { Name = Strings.Get("TemplateField_CardHolder"), IsHidden = false },
                new EntryTemplateField { Name = Strings.Get("TemplateField_ExpiryDate"), IsHidden = false },
                new EntryTemplateField { Name = "CVV", IsHidden = true },
                new EntryTemplateField { Name = "PIN", IsHidden = true }
            ]
        },
        new EntryTemplate
        {
            Id = "recovery",
            Name = Strings.Get("Template_Recovery"),
            ShowUsername = true,
            ShowPassword = false,
            ShowUrl = true,
            ShowTotp = false,
            IsBuiltIn = true,
            Fields =
            [
                new EntryTemplateField { Name = Strings.Get("TemplateField_BackupCodes"), IsHidden = true }
            ]
        },
        new EntryTemplate
        {
            Id = "note",
            Name = Strings.Get("Template_Note"),
            ShowUsername = false,
            ShowPassword = false,
            ShowUrl = false,
            ShowTotp = false,
            IsBuiltIn = true
        },
        new EntryTemplate
        {
            Id = "api_key",
            Name = Strings.Get("Template_ApiKey"),
            ShowUsername = false,
            ShowPassword = false,
            ShowUrl = true,
            ShowTotp = false,
            IsBuiltIn = true,
            Fields =
            [
                new EntryTemplateField { Name = Strings.Get("TemplateField_KeyToken"), IsHidden = true },
                new EntryTemplateField { Name = Strings.Get("TemplateField_Secret"), IsHidden = true }
            ]
        }
    ];

    public IReadOnlyList<EntryTemplate> GetBuiltInTemplates() => CreateBuiltInTemplates();

    public IReadOnlyList<EntryTemplate> GetAllTemplates(VaultData? vault)
    {
        var builtIns = CreateBuiltInTemplates();
        // With no vault or no custom templates, only the built-ins are returned. Otherwise
        // built-ins come first and custom templates follow in vault order. Duplicate ids are not
        // removed.
        if (vault is null || vault.CustomTemplates.Count == 0)
        {
            return builtIns;
        }

        var combined = new List<EntryTemplate>(builtIns.Count + vault.CustomTemplates.Count);
        combined.AddRange(builtIns);
        combined.AddRange(vault.CustomTemplates);
        return combined;
    }

    public EntryTemplate ResolveTemplate(VaultData? vault, string? entryType)
    {
        var builtIns = CreateBuiltInTemplates();
        if (!string.IsNullOrWhiteSpace(entryType))
        {
            // Matching ignores case, so "CARD" finds "card". Built-ins are checked first, so a
            // custom template that reuses a built-in id is never returned here.
            var builtInMatch = builtIns.FirstOrDefault(t =>
                string.Equals(t.Id, entryType, StringComparison.OrdinalIgnoreCase));
            if (builtInMatch is not null)
            {
                return builtInMatch;
            }

            if (vault is not null)
            {
                var customMatch = vault.CustomTemplates.FirstOrDefault(t =>
                    string.Equals(t.Id, entryType, StringComparison.OrdinalIgnoreCase));
                if (customMatch is not null)
                {
                    return customMatch;
                }
            }
        }

        // A null, blank or unknown type resolves to the login template.
        return builtIns[0];
    }

    public void ApplyTemplate(VaultEntry entry, EntryTemplate template, bool clearEmptyFields = true)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(template);

        // Login becomes a null EntryType, and ResolveTemplate turns null back into login.
        entry.EntryType = string.Equals(template.Id, DefaultTemplateId, StringComparison.OrdinalIgnoreCase)
            ? null
            : template.Id;

        if (clearEmptyFields)
        {
            // Drops every field whose value is null or whitespace, including unfilled ones from an
            // earlier template. Filled fields stay even when the new template does not list them.
            // This runs before the placeholders are added, so the new ones survive.
            entry.CustomFields.RemoveAll(f => string.IsNullOrWhiteSpace(f.Value));
        }

        foreach (var templateField in template.Fields)
        {
            // Names are trimmed and compared without case. An existing " cvv " therefore stops
            // "CVV" from being added, and the existing field keeps its value and IsHidden flag.
            var exists = entry.CustomFields.Any(existing =>
                string.Equals(existing.Name.Trim(), templateField.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                // The placeholder's value is empty, so a later apply with clearEmptyFields removes
                // it unless it has been filled.
                entry.CustomFields.Add(new CustomField
                {
                    Name = templateField.Name,
                    Value = string.Empty,
                    IsHidden = templateField.IsHidden
                });
            }
        }
    }

    /// <summary>
    /// A null input gives an empty list. Each copy keeps the original's Id.
    /// </summary>
    public static List<CustomField> CloneCustomFields(IEnumerable<CustomField>? fields)
    {
        if (fields is null)
        {
            return [];
        }

        return fields.Select(f => new CustomField
        {
            Id = f.Id,
            Name = f.Name,
            Value = f.Value,
            IsHidden = f.IsHidden
        }).ToList();
    }

    public static EntryTemplate CloneTemplate(EntryTemplate source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Builds a new Fields list of new field objects. IsBuiltIn is copied, so a copy of a
        // built-in template is still marked built-in.
        return new EntryTemplate
        {
            Id = source.Id,
            Name = source.Name,
            ShowUsername = source.ShowUsername,
            ShowPassword = source.ShowPassword,
            ShowUrl = source.ShowUrl,
            ShowTotp = source.ShowTotp,
            IsBuiltIn = source.IsBuiltIn,
            Fields = source.Fields.Select(f => new EntryTemplateField
            {
                Name = f.Name,
                IsHidden = f.IsHidden
            }).ToList()
        };
    }
}
