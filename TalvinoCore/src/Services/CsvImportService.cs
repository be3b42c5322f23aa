/*
 * Turns password-manager CSV exports into vault data in two steps. InspectCsv, or
 * InspectCsvFileAsync after reading and size-checking a file, picks the delimiter from the first
 * line, splits the text into records, and matches the first record against the alias table to
 * suggest a column mapping and name the source product. BuildVaultData then takes that inspection
 * plus a mapping, which the caller may have edited, and turns each row with data into an entry. It
 * creates nested groups on demand from slash- or backslash-separated paths. The inspection keeps
 * the header row among its rows, so the mapping's header flag decides whether row zero is skipped.
 */
using System.Globalization;
using System.Text;
using Talvino.Core.Localization;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

/// <summary>
/// Heuristic CSV importer that maps credential columns from any password manager
/// export onto the native <see cref="VaultData"/> model. The first row is
/// auto-detected as a header when enough canonical aliases are present; otherwise
/// the file is treated as headerless.
/// </summary>
public sealed class CsvImportService
{
    /// <summary>Upper bound on accepted CSV size to avoid memory exhaustion on huge exports.</summary>
    public const int MaxCsvFileBytes = 20 * 1024 * 1024;

    // Header alias → canonical mapping-field role. Covers native headers from
    // Bitwarden, Chrome/Edge, Firefox, KeePass, 1Password, LastPass, ProtonPass,
    // Dashlane, NordPass, Apple Passwords and a generic fallback set in EN + PL.
    private static readonly Dictionary<string, CsvFieldRole> HeaderAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["title"] = CsvFieldRole.Title,
        ["name"] = CsvFieldRole.Title,
        ["account"] = CsvFieldRole.Title,
        ["account name"] = CsvFieldRole.Title,
        ["item name"] = CsvFieldRole.Title,
        ["login_name"] = CsvFieldRole.Title,
        ["service"] = CsvFieldRole.Title,
        ["tytuł"] = CsvFieldRole.Title,
        ["nazwa"] = CsvFieldRole.Title,

        ["username"] = CsvFieldRole.Username,
        ["user"] = CsvFieldRole.Username,
        ["user name"] = CsvFieldRole.Username,
        ["user_name"] = CsvFieldRole.Username,
        ["login"] = CsvFieldRole.Username,
        ["login_username"] = CsvFieldRole.Username,
        ["użytkownik"] = CsvFieldRole.Username,
        ["nazwa użytkownika"] = CsvFieldRole.Username,

        ["email"] = CsvFieldRole.Email,
        ["e-mail"] = CsvFieldRole.Email,
        ["email address"] = CsvFieldRole.Email,

        ["username2"] = CsvFieldRole.ExtraCustomField,
        ["username3"] = CsvFieldRole.ExtraCustomField,

        ["password"] = CsvFieldRole.Password,
        ["pass"] = CsvFieldRole.Password,
        ["login_password"] = CsvFieldRole.Password,
        ["hasło"] = CsvFieldRole.Password,

        ["url"] = CsvFieldRole.Url,
        ["uri"] = CsvFieldRole.Url,
        ["website"] = CsvFieldRole.Url,
        ["web site"] = CsvFieldRole.Url,
        ["login_uri"] = CsvFieldRole.Url,
        ["hostname"] = CsvFieldRole.Url,
        ["domain"] = CsvFieldRole.Url,
        ["adres url"] = CsvFieldRole.Url,
        ["strona"] = CsvFieldRole.Url,

        ["notes"] = CsvFieldRole.Notes,
        ["note"] = CsvFieldRole.Notes,
        ["extra"] = CsvFieldRole.Notes,
        ["comment"] = CsvFieldRole.Notes,
        ["comments"] = CsvFieldRole.Notes,
        ["memo"] = CsvFieldRole.Notes,
        ["notatki"] = CsvFieldRole.Notes,
        ["uwagi"] = CsvFieldRole.Notes,

        ["group"] = CsvFieldRole.Group,
        ["folder"] = CsvFieldRole.Group,
        ["grouping"] = CsvFieldRole.Group,
        ["category"] = CsvFieldRole.Group,
        ["vault"] = CsvFieldRole.Group,
        ["grupa"] = CsvFieldRole.Group,
        ["kategoria"] = CsvFieldRole.Group,

        ["totp"] = CsvFieldRole.Totp,
        ["otp"] = CsvFieldRole.Totp,
        ["otpauth"] = CsvFieldRole.Totp,
        ["login_totp"] = CsvFieldRole.Totp,
        ["2fa"] = CsvFieldRole.Totp,
        ["totp secret"] = CsvFieldRole.Totp,
        ["totp_secret"] = CsvFieldRole.Totp,
        ["one-time password"] = CsvFieldRole.Totp,

        ["favorite"] = CsvFieldRole.Favorite,
        ["favourite"] = CsvFieldRole.Favorite,
        ["fav"] = CsvFieldRole.Favorite,
        ["starred"] = CsvFieldRole.Favorite,
        ["is_favorite"] = CsvFieldRole.Favorite,
        ["ulubione"] = CsvFieldRole.Favorite,

        ["reprompt"] = CsvFieldRole.Reprompt,

        ["type"] = CsvFieldRole.EntryType,

        ["fields"] = CsvFieldRole.CustomFields,

        ["created"] = CsvFieldRole.CreatedAt,
        ["createdat"] = CsvFieldRole.CreatedAt,
        ["timecreated"] = CsvFieldRole.CreatedAt,

        ["last modified"] = CsvFieldRole.UpdatedAt,
        ["modified"] = CsvFieldRole.UpdatedAt,
        ["updatedat"] = CsvFieldRole.UpdatedAt,
        ["timepasswordchanged"] = CsvFieldRole.UpdatedAt
    };

    /// <summary>
    /// Both forward and back slashes split a group cell into nested folders, so "Work/Mail" and
    /// "Work\Mail" land in the same Work &gt; Mail path.
    /// </summary>
    private static readonly char[] GroupSeparators = ['/', '\\'];

    // Hint substrings used to mark a heuristically-collected custom field as secret.
    private static readonly string[] SensitiveFieldHints = ["pin", "cvv", "cvc", "secret", "key", "token", "code", "password", "passphrase", "hasło", "kod"];

    // Internal role enum for header lookup. ExtraCustomField represents headers
    // recognized as credential columns but lacking a dedicated VaultEntry slot
    // (e.g. Dashlane "username2"): they are preserved as custom fields.
    private enum CsvFieldRole
    {
        Title,
        Username,
        Email,
        Password,
        Url,
        Notes,
        Group,
        Totp,
        Favorite,
        Reprompt,
        EntryType,
        CustomFields,
        CreatedAt,
        UpdatedAt,
        /// <summary>
        /// Unlike every other role, this one may hold any number of columns: AssignRoleIfUnset
        /// appends each such column to the mapping's extra list instead of keeping only the first.
        /// </summary>
        ExtraCustomField
    }

    /// <summary>Reads a CSV file from disk, inspects it, and returns the parsed preview.</summary>
    public async Task<CsvInspectionResult> InspectCsvFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace paths fail here with an argument exception before any file
        // access.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(Strings.Get("Export_FileNotFound"), filePath);
        }

        FileInfo fileInfo = new(filePath);
        // The limit is checked against the on-disk length before reading: 20 * 1024 * 1024 =
        // 20,971,520 bytes, so a file one byte larger is rejected without being loaded.
        if (fileInfo.Length > MaxCsvFileBytes)
        {
            throw new InvalidDataException(Strings.Get("Csv_FileTooLargeError"));
        }

        // Reading is asynchronous with a 16 KiB buffer; the reader defaults to UTF-8 but switches
        // encoding when a byte-order mark is present.
        await using FileStream fileStream = new(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 16 * 1024, useAsync: true);
        using StreamReader reader = new(fileStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        // The whole file is held in memory as one string; only this read observes the cancellation
        // token, since the inspection that follows runs synchronously.
        string text = await reader.ReadToEndAsync(cancellationToken);

        return InspectCsv(text);
    }

    /// <summary>Parses raw CSV text, detects the source format and suggests a column mapping.</summary>
    public CsvInspectionResult InspectCsv(string csvContent)
    {
        ArgumentNullException.ThrowIfNull(csvContent);

        string normalized = csvContent.TrimStart('\uFEFF');
        // Empty or whitespace-only input yields an empty Unknown result with a comma delimiter
        // rather than an exception.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new CsvInspectionResult
            {
                DetectedFormat = CsvSourceFormat.Unknown,
                Delimiter = ',',
                HeaderColumns = Array.Empty<string>(),
                AllRows = Array.Empty<IReadOnlyList<string>>(),
                SuggestedMapping = new CsvColumnMapping { HasHeaderRow = false }
            };
        }

        // Only the first unquoted line decides the delimiter, and that one character is then used
        // to split every record.
        char delimiter = DetectDelimiter(normalized);
        List<IReadOnlyList<string>> allRecords = ParseRecords(normalized, delimiter);

        // ParseRecords drops rows made only of whitespace and delimiters, so text such as ",,\n,,"
        // ends up here with zero records.
        if (allRecords.Count == 0)
        {
            return new CsvInspectionResult
            {
                DetectedFormat = CsvSourceFormat.Unknown,
                Delimiter = delimiter,
                HeaderColumns = Array.Empty<string>(),
                AllRows = Array.Empty<IReadOnlyList<string>>(),
                SuggestedMapping = new CsvColumnMapping { HasHeaderRow = false }
            };
        }

        // The first record is always the header candidate: its trimmed cells become HeaderColumns
        // even when detection decides it is data, and it stays in AllRows either way.
        IReadOnlyList<string> headerCandidate = allRecords[0];
        List<string> headerColumns = headerCandidate.Select(c => c.Trim()).ToList();

        (CsvSourceFormat format, CsvColumnMapping mapping) = DetectFormatAndMapping(headerColumns);

        return new CsvInspectionResult
        {
            DetectedFormat = format,
            Delimiter = delimiter,
            HeaderColumns = headerColumns,
            AllRows = allRecords,
            SuggestedMapping = mapping
        };
    }

    /// <summary>Converts inspected rows into a populated <see cref="VaultData"/> using the provided mapping.</summary>
    public VaultData BuildVaultData(CsvInspectionResult inspection, CsvColumnMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(inspection);
        ArgumentNullException.ThrowIfNull(mapping);

        VaultData data = new();

        if (inspection.AllRows.Count == 0)
        {
            return data;
        }

        // The header flag comes from the mapping passed in, not from the inspection, so a caller
        // that overrides the suggestion controls whether row zero is imported.
        int startIndex = mapping.HasHeaderRow ? 1 : 0;
        // Sort indices are counted per group and separately for the root, in file order: rows in
        // groups A, none, A give the A entries 0 and 1 and the root entry 0.
        Dictionary<Guid, int> groupSortCounters = new();
        int rootSortCounter = 0;

        for (int i = startIndex; i < inspection.AllRows.Count; i++)
        {
            IReadOnlyList<string> row = inspection.AllRows[i];
            // Blank rows are skipped before mapping, so they consume no sort index.
            if (IsRowEffectivelyEmpty(row))
            {
                continue;
            }

            // A null entry means the mapped columns held no credential data; groupPath is still
            // set from the row.
            VaultEntry? entry = MapRowToEntry(row, inspection.HeaderColumns, mapping, out string groupPath);
            if (entry is null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(groupPath))
            {
                // The entry goes into the deepest group of the path; a path of only separators or
                // spaces, such as "/ /", resolves to null and the entry falls back to the root
                // counter.
                VaultGroup? group = EnsureGroupPath(data.Groups, groupPath, inspection.DetectedFormat);
                if (group is not null)
                {
                    entry.GroupId = group.Id;
                    // A group seen for the first time has no counter yet, so TryGetValue leaves
                    // zero and its first entry gets index 0.
                    groupSortCounters.TryGetValue(group.Id, out int groupCounter);
                    entry.SortIndex = groupCounter;
                    groupSortCounters[group.Id] = groupCounter + 1;
                }
                else
                {
                    entry.SortIndex = rootSortCounter++;
                }
            }
            else
            {
                entry.SortIndex = rootSortCounter++;
            }

            data.Entries.Add(entry);
        }

        return data;
    }

    /// <summary>Localized display name for a detected source format.</summary>
    public string GetFormatDisplayName(CsvSourceFormat format)
    {
        // Unknown and any value not listed fall through to the localized unknown label.
        return format switch
        {
            CsvSourceFormat.Bitwarden => Strings.Get("Csv_FormatBitwarden"),
            CsvSourceFormat.ChromeEdge => Strings.Get("Csv_FormatChromeEdge"),
            CsvSourceFormat.Firefox => Strings.Get("Csv_FormatFirefox"),
            CsvSourceFormat.KeePass => Strings.Get("Csv_FormatKeePass"),
            CsvSourceFormat.ApplePasswords => Strings.Get("Csv_FormatApple"),
            CsvSourceFormat.LastPass => Strings.Get("Csv_FormatLastPass"),
            CsvSourceFormat.ProtonPass => Strings.Get("Csv_FormatProtonPass"),
            CsvSourceFormat.OnePassword => Strings.Get("Csv_FormatOnePassword"),
            CsvSourceFormat.Dashlane => Strings.Get("Csv_FormatDashlane"),
            CsvSourceFormat.NordPass => Strings.Get("Csv_FormatNordPass"),
            CsvSourceFormat.Generic => Strings.Get("Csv_FormatGeneric"),
            _ => Strings.Get("Csv_FormatUnknown")
        };
    }

    // -- Mapping and parsing -------------------------------------------------

    private static VaultEntry? MapRowToEntry(IReadOnlyList<string> row, IReadOnlyList<string> headerColumns, CsvColumnMapping mapping, out string groupPath)
    {
        // Every read goes through GetCell, so an unmapped column or a row shorter than the mapping
        // gives an empty string instead of an index error.
        string title = GetCell(row, mapping.TitleColumn).Trim();
        string username = GetCell(row, mapping.UsernameColumn).Trim();
        string email = GetCell(row, mapping.EmailColumn).Trim();
        // The password is not trimmed, so leading or trailing spaces survive into the entry; the
        // custom-fields cell is also kept raw because it is parsed line by line.
        string password = GetCell(row, mapping.PasswordColumn);
        string url = GetCell(row, mapping.UrlColumn).Trim();
        string notes = GetCell(row, mapping.NotesColumn).Trim();
        groupPath = GetCell(row, mapping.GroupColumn).Trim();
        string totp = GetCell(row, mapping.TotpColumn).Trim();
        string favoriteRaw = GetCell(row, mapping.FavoriteColumn).Trim();
        string repromptRaw = GetCell(row, mapping.RepromptColumn).Trim();
        string entryTypeRaw = GetCell(row, mapping.EntryTypeColumn).Trim();
        string customFieldsRaw = GetCell(row, mapping.CustomFieldsColumn);
        string createdRaw = GetCell(row, mapping.CreatedAtColumn).Trim();
        string updatedRaw = GetCell(row, mapping.UpdatedAtColumn).Trim();

        // Fold a dedicated email column into the username slot when the source
        // omits a separate username.
        if (string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(email))
        {
            username = email;
            email = string.Empty;
        }

        // Skip rows that carry no actual credential data (header leftovers, blank
        // spacer rows). A row with only an email also counts as a credential.
        if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password)
            && string.IsNullOrEmpty(url) && string.IsNullOrEmpty(notes) && string.IsNullOrEmpty(totp))
        {
            // Group, favorite, reprompt, type, timestamp, custom-field and extra columns are not
            // checked, so a row holding only those produces no entry.
            return null;
        }

        if (string.IsNullOrEmpty(title))
        {
            // The fallback order is URL host, then raw URL, then username, then a localized
            // untitled label.
            title = DeriveFallbackTitle(url, username);
        }

        // Custom fields end up in this order: the parsed fields cell, then the Email field, then
        // extra columns in the order their headers were found.
        List<CustomField> customFields = ParseCustomFields(customFieldsRaw);

        // After the fold above, email is non-empty only when a username exists too; it becomes a
        // visible Email field unless it equals the username ignoring case.
        if (!string.IsNullOrEmpty(email) && !string.Equals(email, username, StringComparison.OrdinalIgnoreCase))
        {
            customFields.Add(new CustomField { Name = "Email", Value = email, IsHidden = false });
        }

        foreach (int extraIndex in mapping.ExtraCustomFieldColumns)
        {
            string extraValue = GetCell(row, extraIndex).Trim();
            if (string.IsNullOrEmpty(extraValue))
            {
                continue;
            }

            // The field is named after its header when a non-blank one exists at that index;
            // otherwise a localized column label uses the 1-based number, so index 4 reads as
            // column 5.
            string extraName = extraIndex >= 0 && extraIndex < headerColumns.Count && !string.IsNullOrWhiteSpace(headerColumns[extraIndex])
                ? headerColumns[extraIndex].Trim()
                : Strings.Format("Csv_ColumnNumberFormat", extraIndex + 1);

            customFields.Add(new CustomField { Name = extraName, Value = extraValue, IsHidden = false });
        }

        // Taking the clock once keeps the default created and updated stamps identical.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        DateTimeOffset createdAt = TryParseTimestamp(createdRaw) ?? now;
        // A missing or unparseable updated value falls back to the created value, not to now, so
        // an entry with only a created date gets equal stamps.
        DateTimeOffset updatedAt = TryParseTimestamp(updatedRaw) ?? createdAt;

        // Each call creates a fresh Id; an empty TOTP cell becomes null, and flags that are
        // unmapped or unrecognised end up false.
        return new VaultEntry
        {
            Id = Guid.NewGuid(),
            Title = title,
            Username = username,
            Password = password,
            Url = url,
            Notes = notes,
            IsFavorite = ParseBooleanFlag(favoriteRaw),
            TotpSecret = string.IsNullOrEmpty(totp) ? null : totp,
            EntryType = ResolveEntryType(entryTypeRaw, username, password, url, notes),
            CustomFields = customFields,
            RequireMasterPasswordReprompt = ParseBooleanFlag(repromptRaw),
            CreatedAt = createdAt,
            UpdatedAt = updatedAt
        };
    }

    /// <summary>
    /// Example: "name,url,username,password" counts four matches and maps Title 0, Url 1, Username
    /// 2, Password 3. Unrecognised headers map nothing and are not kept as extras, but they still
    /// go into the token set so markers such as httpRealm can identify the source.
    /// </summary>
    private static (CsvSourceFormat Format, CsvColumnMapping Mapping) DetectFormatAndMapping(IReadOnlyList<string> headers)
    {
        CsvColumnMapping mapping = new();
        HashSet<string> rawHeaderTokens = new(StringComparer.OrdinalIgnoreCase);
        int recognizedHeaders = 0;

        for (int i = 0; i < headers.Count; i++)
        {
            string header = headers[i].Trim();
            if (string.IsNullOrEmpty(header))
            {
                continue;
            }
            rawHeaderTokens.Add(header);

            if (HeaderAliases.TryGetValue(header, out CsvFieldRole role))
            {
                recognizedHeaders++;
                AssignRoleIfUnset(mapping, role, i);
            }
        }

        // Heuristic: at least two canonical headers identify a credential table header row.
        if (recognizedHeaders < 2)
        {
            // A single match, such as a data row whose cell happens to read "notes", leaves that
            // one column assigned while the row is treated as data; the caller has to supply the
            // remaining columns.
            mapping.HasHeaderRow = false;
            return (CsvSourceFormat.Unknown, mapping);
        }

        mapping.HasHeaderRow = true;
        CsvSourceFormat format = ClassifySourceFormat(rawHeaderTokens);
        return (format, mapping);
    }

    /// <summary>
    /// The first column seen for a role keeps it: with "url" at 1 and "website" at 5, UrlColumn
    /// stays 1 and column 5 is ignored. Only extra custom-field columns accumulate.
    /// </summary>
    private static void AssignRoleIfUnset(CsvColumnMapping mapping, CsvFieldRole role, int columnIndex)
    {
        switch (role)
        {
            case CsvFieldRole.Title:
                if (mapping.TitleColumn is null) mapping.TitleColumn = columnIndex;
                break;
            case CsvFieldRole.Username:
                if (mapping.UsernameColumn is null) mapping.UsernameColumn = columnIndex;
                break;
            case CsvFieldRole.Email:
                if (mapping.EmailColumn is null) mapping.EmailColumn = columnIndex;
                break;
            case CsvFieldRole.Password:
                if (mapping.PasswordColumn is null) mapping.PasswordColumn = columnIndex;
                break;
            case CsvFieldRole.Url:
                if (mapping.UrlColumn is null) mapping.UrlColumn = columnIndex;
                break;
            case CsvFieldRole.Notes:
                if (mapping.NotesColumn is null) mapping.NotesColumn = columnIndex;
                break;
            case CsvFieldRole.Group:
                if (mapping.GroupColumn is null) mapping.GroupColumn = columnIndex;
                break;
            case CsvFieldRole.Totp:
                if (mapping.TotpColumn is null) mapping.TotpColumn = columnIndex;
                break;
            case CsvFieldRole.Favorite:
                if (mapping.FavoriteColumn is null) mapping.FavoriteColumn = columnIndex;
                break;
            case CsvFieldRole.Reprompt:
                if (mapping.RepromptColumn is null) mapping.RepromptColumn = columnIndex;
                break;
            case CsvFieldRole.EntryType:
                if (mapping.EntryTypeColumn is null) mapping.EntryTypeColumn = columnIndex;
                break;
            case CsvFieldRole.CustomFields:
                if (mapping.CustomFieldsColumn is null) mapping.CustomFieldsColumn = columnIndex;
                break;
            case CsvFieldRole.CreatedAt:
                if (mapping.CreatedAtColumn is null) mapping.CreatedAtColumn = columnIndex;
                break;
            case CsvFieldRole.UpdatedAt:
                if (mapping.UpdatedAtColumn is null) mapping.UpdatedAtColumn = columnIndex;
                break;
            case CsvFieldRole.ExtraCustomField:
                mapping.ExtraCustomFieldColumns.Add(columnIndex);
                break;
        }
    }

    /// <summary>
    /// The first rule that matches wins, and lookups ignore case because the set was built with a
    /// case-insensitive comparer, so "Login_Username" still counts.
    /// </summary>
    private static CsvSourceFormat ClassifySourceFormat(HashSet<string> headers)
    {
        // Most distinctive native markers come first so generic aliases cannot
        // shadow a richer format detection.
        if (headers.Contains("login_username") && headers.Contains("login_password"))
        {
            // Because this runs first, a header with both login columns is reported as Bitwarden
            // even if it would also satisfy a later rule.
            return CsvSourceFormat.Bitwarden;
        }

        if (headers.Contains("url") && headers.Contains("username") && headers.Contains("password")
            && (headers.Contains("httpRealm") || headers.Contains("formActionOrigin") || headers.Contains("timePasswordChanged")))
        {
            // Plain url, username and password are not enough here; one of the three extra columns
            // must be present, otherwise the header falls through to later rules.
            return CsvSourceFormat.Firefox;
        }

        if (headers.Contains("grouping") && headers.Contains("extra") && headers.Contains("username"))
        {
            return CsvSourceFormat.LastPass;
        }

        if (headers.Contains("vault") && headers.Contains("email") && headers.Contains("username") && headers.Contains("password"))
        {
            return CsvSourceFormat.ProtonPass;
        }

        if (headers.Contains("username2") && headers.Contains("category") && headers.Contains("password"))
        {
            return CsvSourceFormat.Dashlane;
        }

        if (headers.Contains("group") && headers.Contains("title") && headers.Contains("username") && headers.Contains("password"))
        {
            // Example: "Group,Title,Username,Password,URL,Notes" matches here; the KeePass result
            // also enables stripping a leading Root folder when groups are built.
            return CsvSourceFormat.KeePass;
        }

        if (headers.Contains("title") && headers.Contains("otpauth") && (headers.Contains("type") || headers.Contains("archived") || headers.Contains("tags")))
        {
            return CsvSourceFormat.OnePassword;
        }

        if (headers.Contains("title") && headers.Contains("otpauth") && headers.Contains("url") && headers.Contains("username"))
        {
            // OnePassword needs type, archived or tags, so a title and otpauth header without them
            // can still land here when url and username are present.
            return CsvSourceFormat.ApplePasswords;
        }

        if (headers.Contains("folder") && headers.Contains("name") && headers.Contains("password") && !headers.Contains("login_username"))
        {
            return CsvSourceFormat.NordPass;
        }

        if (headers.Contains("name") && headers.Contains("url") && headers.Contains("username") && headers.Contains("password"))
        {
            // Example: "name,url,username,password" with none of the earlier markers ends here.
            return CsvSourceFormat.ChromeEdge;
        }

        // At least two aliases matched but no product pattern did.
        return CsvSourceFormat.Generic;
    }

    // -- CSV parsing ---------------------------------------------------------

    private static char DetectDelimiter(string text)
    {
        // Only the first line is counted, and only outside quotes, so delimiters inside quoted
        // header names are ignored and line breaks inside quotes do not end the scan.
        int commaCount = 0, semicolonCount = 0, tabCount = 0;
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"')
            {
                // A doubled quote inside a quoted section is an escaped quote; skipping the second
                // one keeps the section open.
                if (inQuotes && i + 1 < text.Length && text[i + 1] == '"')
                {
                    i++;
                    continue;
                }
                inQuotes = !inQuotes;
                continue;
            }
            if (inQuotes)
            {
                continue;
            }
            if (c == '\r' || c == '\n')
            {
                break;
            }

            switch (c)
            {
                case ',':
                    commaCount++;
                    break;
                case ';':
                    semicolonCount++;
                    break;
                case '\t':
                    tabCount++;
                    break;
            }
        }

        // European locales (pl-PL, de-DE, etc.) export with `;`; native exports use `,`.
        // Tab delimiters are accepted when sampled from clipboard-pasted tables.
        if (semicolonCount > commaCount && semicolonCount >= tabCount)
        {
            // Semicolon needs strictly more than commas and at least as many as tabs: "a;b;c,d"
            // counts 2 against 1 and yields ';'.
            return ';';
        }
        if (tabCount > commaCount && tabCount > semicolonCount)
        {
            // Tab needs a strict majority over both of the other characters.
            return '\t';
        }
        // Ties and lines with none of the three characters fall back to comma; one comma and one
        // semicolon give ','.
        return ',';
    }

    /// <summary>
    /// A small state machine builds records cell by cell. Inside a quoted cell a doubled quote
    /// yields one quote while a single quote closes the cell, and line breaks stay in the cell.
    /// Cells are not trimmed and rows may differ in length.
    /// </summary>
    internal static List<IReadOnlyList<string>> ParseRecords(string text, char delimiter)
    {
        List<IReadOnlyList<string>> rows = new();
        List<string> current = new();
        StringBuilder field = new();
        bool inQuotes = false;
        bool fieldHasStarted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else
                    {
                        // Text after the closing quote is appended as is, so "ab"c parses as abc.
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(c);
                }
                continue;
            }

            // A quote opens a quoted cell only as a field's first character; elsewhere it is
            // literal: in a, "b" the space starts the second field, so that cell keeps its quotes
            // after the space.
            if (!fieldHasStarted && field.Length == 0 && c == '"')
            {
                inQuotes = true;
                fieldHasStarted = true;
                continue;
            }

            if (c == delimiter)
            {
                current.Add(field.ToString());
                field.Clear();
                fieldHasStarted = false;
                continue;
            }

            if (c == '\r' || c == '\n')
            {
                // CRLF counts as one break; a lone CR or LF also ends the record.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                current.Add(field.ToString());
                field.Clear();
                fieldHasStarted = false;

                // Records made only of whitespace are dropped here, so blank lines never appear
                // among the parsed records.
                if (!IsRowEffectivelyEmpty(current))
                {
                    rows.Add(current);
                }
                current = new List<string>();
                continue;
            }

            field.Append(c);
            fieldHasStarted = true;
        }

        // Flushes a last record that has no trailing line break: "a,b" yields one row. Text ending
        // in a line break leaves nothing pending, and an unclosed quote keeps everything after it,
        // line breaks included, in one final cell.
        if (field.Length > 0 || fieldHasStarted || current.Count > 0)
        {
            current.Add(field.ToString());
            if (!IsRowEffectivelyEmpty(current))
            {
                rows.Add(current);
            }
        }

        return rows;
    }

    private static bool IsRowEffectivelyEmpty(IReadOnlyList<string> row)
    {
        // A row with no cells counts as empty, as does one whose cells are all empty or
        // whitespace.
        return row.Count == 0 || row.All(string.IsNullOrWhiteSpace);
    }

    private static string GetCell(IReadOnlyList<string> row, int? index)
    {
        // A null, negative or past-the-end index all read as an empty cell.
        if (index is null || index.Value < 0 || index.Value >= row.Count)
        {
            return string.Empty;
        }
        return row[index.Value];
    }

    // -- Entry construction helpers -----------------------------------------

    private static string DeriveFallbackTitle(string url, string username)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            // The host comes from VaultExportService.ExtractNormalizedHost; when that returns
            // nothing the raw URL is used as the title.
            string host = VaultExportService.ExtractNormalizedHost(url);
            if (!string.IsNullOrEmpty(host))
            {
                return host;
            }
            return url;
        }
        if (!string.IsNullOrWhiteSpace(username))
        {
            return username;
        }
        return Strings.Get("Common_Untitled");
    }

    private static VaultGroup? EnsureGroupPath(List<VaultGroup> rootGroups, string rawPath, CsvSourceFormat format)
    {
        // Empty pieces are removed and each segment is trimmed: " Work//Mail\ " becomes Work and
        // Mail.
        List<string> segments = rawPath
            .Split(GroupSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        if (segments.Count == 0)
        {
            return null;
        }

        // KeePass exports sometimes prefix the tree with a synthetic "Root" container
        // which is the database root, not a user-meaningful folder.
        if (format == CsvSourceFormat.KeePass && segments.Count > 1 && string.Equals(segments[0], "Root", StringComparison.OrdinalIgnoreCase))
        {
            // Applied only to KeePass and only for multi-segment paths, so a lone "Root" group is
            // kept as a folder.
            segments.RemoveAt(0);
        }

        List<VaultGroup> currentLevel = rootGroups;
        VaultGroup? resolved = null;

        foreach (string segment in segments)
        {
            // Names match ignoring case, so "work" later in the file joins the "Work" group
            // created first, which keeps the first spelling.
            VaultGroup? found = currentLevel.FirstOrDefault(g => string.Equals(g.Name, segment, StringComparison.OrdinalIgnoreCase));
            if (found is null)
            {
                // A new group is placed after its existing siblings: its SortIndex is the sibling
                // count before it is added.
                found = new VaultGroup
                {
                    Id = Guid.NewGuid(),
                    Name = segment,
                    SortIndex = currentLevel.Count,
                    Children = new List<VaultGroup>()
                };
                // Adding to the list changes the caller's group tree, so later rows find groups
                // created by earlier ones.
                currentLevel.Add(found);
            }
            resolved = found;
            currentLevel = found.Children;
        }

        return resolved;
    }

    private static List<CustomField> ParseCustomFields(string rawFields)
    {
        List<CustomField> result = new();
        if (string.IsNullOrWhiteSpace(rawFields))
        {
            return result;
        }

        // Each line is one name and value pair split at its first colon, so "note: a:b" gives name
        // "note" and value "a:b".
        string[] lines = rawFields.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            int separator = line.IndexOf(':');
            // Lines with no colon, or with a colon in first position, are skipped.
            if (separator <= 0)
            {
                continue;
            }

            string name = line[..separator].Trim();
            // Only leading space is trimmed from the value; trailing characters are kept.
            string value = line[(separator + 1)..].TrimStart();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Hint matching is a case-insensitive substring test, so "Monkey" (contains key) and
            // "Barcode" (contains code) are hidden as well.
            bool isHidden = SensitiveFieldHints.Any(hint => name.Contains(hint, StringComparison.OrdinalIgnoreCase));
            result.Add(new CustomField { Name = name, Value = value, IsHidden = isHidden });
        }

        return result;
    }

    private static string ResolveEntryType(string rawType, string username, string password, string url, string notes)
    {
        // Recognised type words are matched after trimming and lowercasing: "Secure Note" gives
        // note. Any other word, such as "wifi", falls through to the heuristic below.
        if (!string.IsNullOrWhiteSpace(rawType))
        {
            string normalized = rawType.Trim().ToLowerInvariant();
            if (normalized is "note" or "secure note" or "securenote")
            {
                return "note";
            }
            if (normalized is "card" or "credit card" or "payment card")
            {
                return "card";
            }
            if (normalized is "login" or "password")
            {
                return "login";
            }
        }

        // Heuristic fallback: entries with no credentials but populated notes are treated as notes.
        if (string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password) && string.IsNullOrEmpty(url) && !string.IsNullOrEmpty(notes))
        {
            // A TOTP secret or title alone does not count here, so a row with only those still
            // resolves to login.
            return "note";
        }

        return "login";
    }

    private static bool ParseBooleanFlag(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }
        // Only 1, true, yes, y and tak, in any letter case, are true; 0, no and anything else are
        // false.
        string normalized = raw.Trim().ToLowerInvariant();
        return normalized == "1"
            || normalized == "true"
            || normalized == "yes"
            || normalized == "y"
            || normalized == "tak";
    }

    private static DateTimeOffset? TryParseTimestamp(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            // Returning null lets the caller fall back: created to now, updated to created.
            return null;
        }

        // Numeric Unix epoch values, in milliseconds or seconds.
        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out long numeric))
        {
            // Plausibility window: values from 1973 onwards, milliseconds up to 2286-11-20.
            if (numeric > 100_000_000_000L && numeric < 10_000_000_000_000L)
            {
                // Example: 1700000000000, with 13 digits, is read as milliseconds.
                return DateTimeOffset.FromUnixTimeMilliseconds(numeric);
            }
            if (numeric > 100_000_000L && numeric <= 100_000_000_000L)
            {
                // Example: 1700000000, with 10 digits, is read as seconds; exactly 100,000,000,000
                // also lands here rather than in the milliseconds window.
                return DateTimeOffset.FromUnixTimeSeconds(numeric);
            }
        }

        // Integers outside both windows, and any other text, are parsed as a date with invariant
        // culture; text without an offset is taken as UTC.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed))
        {
            return parsed;
        }
        return null;
    }
}
