namespace Talvino.Core.Models
{
    /// <summary>
    /// A user-defined key-value field stored on a vault entry, similar to KeePass custom fields.
    /// </summary>
    public sealed class CustomField
    {
        /// <summary>A unique identifier for this custom field.</summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>The field label (e.g., "Account ID", "Recovery Phone").</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>The field value (e.g., a username, phone number, or any free-form text).</summary>
        public string Value { get; set; } = string.Empty;

        /// <summary>When true, the value is masked by default in the UI.</summary>
        public bool IsHidden { get; set; }
    }
}
