namespace Talvino.Core.Models
{
    /// <summary>
    /// Maps CSV column positions to VaultEntry properties.
    /// Each property holds the 0-based column index in the CSV, or null if unmapped.
    /// </summary>
    public sealed class CsvColumnMapping
    {
        /// <summary>Column index for Title/Name mapping, or null for auto-detect.</summary>
        public int? TitleColumn { get; set; }

        /// <summary>Column index for Username mapping, or null for auto-detect.</summary>
        public int? UsernameColumn { get; set; }

        /// <summary>Column index for Email mapping, or null for auto-detect.</summary>
        public int? EmailColumn { get; set; }

        /// <summary>Column index for Password mapping, or null for auto-detect.</summary>
        public int? PasswordColumn { get; set; }

        /// <summary>Column index for URL/Website mapping, or null for auto-detect.</summary>
        public int? UrlColumn { get; set; }

        /// <summary>Column index for Notes/Comment mapping, or null for auto-detect.</summary>
        public int? NotesColumn { get; set; }

        /// <summary>Column index for Group/Category mapping, or null for auto-detect.</summary>
        public int? GroupColumn { get; set; }

        /// <summary>Column index for TOTP/OTP mapping, or null for auto-detect.</summary>
        public int? TotpColumn { get; set; }

        /// <summary>Column index for Favorite/Starred mapping, or null for auto-detect.</summary>
        public int? FavoriteColumn { get; set; }

        /// <summary>Column index for Master Password Reprompt mapping, or null for auto-detect.</summary>
        public int? RepromptColumn { get; set; }

        /// <summary>Column index for EntryType mapping, or null for auto-detect.</summary>
        public int? EntryTypeColumn { get; set; }

        /// <summary>Column index for Custom Fields mapping, or null for auto-detect.</summary>
        public int? CustomFieldsColumn { get; set; }

        /// <summary>Column index for Created At date mapping, or null for auto-detect.</summary>
        public int? CreatedAtColumn { get; set; }

        /// <summary>Column index for Updated At date mapping, or null for auto-detect.</summary>
        public int? UpdatedAtColumn { get; set; }

        /// <summary>Indicates whether the first row should be treated as a header row.</summary>
        public bool HasHeaderRow { get; set; } = true;

        /// <summary>Column indices that should be imported as additional custom fields (by index).</summary>
        public List<int> ExtraCustomFieldColumns { get; set; } = [];

        /// <summary>Returns true if at least one of Title, Username, Email, Password, URL, or Notes is mapped.</summary>
        public bool HasAnyPrimaryMapping =>
            TitleColumn.HasValue ||
            UsernameColumn.HasValue ||
            EmailColumn.HasValue ||
            PasswordColumn.HasValue ||
            UrlColumn.HasValue ||
            NotesColumn.HasValue;
    }
}
