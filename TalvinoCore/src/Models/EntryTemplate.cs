using System.Text.Json.Serialization;

namespace Talvino.Core.Models
{
    /// <summary>
    /// Field definition within an entry template, specifying whether the field
    /// appears as visible (plain text) or hidden (masked) by default.
    /// </summary>
    public sealed class EntryTemplateField
    {
        /// <summary>Display name of the field (e.g., "API Key", "Recovery Email").</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Whether this field is hidden by default in the entry editor.</summary>
        public bool IsHidden { get; set; }
    }

    /// <summary>
    /// Defines a named template that controls which built-in credential fields are visible
    /// and what custom fields a new entry starts with. Built-in templates are not persisted;
    /// only user-defined templates are saved to the manifest entry in persistence.
    /// </summary>
    public sealed class EntryTemplate
    {
        /// <summary>Unique identifier for this template.</summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>Display name shown in the template picker dropdown.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Whether the Username credential row is visible when this template is applied.</summary>
        public bool ShowUsername { get; set; } = true;

        /// <summary>Whether the Password credential row is visible when this template is applied.</summary>
        public bool ShowPassword { get; set; } = true;

        /// <summary>Whether the URL credential row is visible when this template is applied.</summary>
        public bool ShowUrl { get; set; } = true;

        /// <summary>Whether the TOTP credential row is visible when this template is applied.</summary>
        public bool ShowTotp { get; set; } = true;

        /// <summary>Custom fields that new entries of this type start with.</summary>
        public List<EntryTemplateField> Fields { get; set; } = new();

        /// <summary>True when this template is one of the built-in defaults; excluded from persistence.</summary>
        [JsonIgnore]
        public bool IsBuiltIn { get; set; }
    }
}
