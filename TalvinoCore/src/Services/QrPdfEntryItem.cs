/*
 * One entry's card in a multi-entry QR PDF: its payload, title and the optional public metadata.
 */
namespace Talvino.Core.Services
{
    /// <summary>
    /// Username and GroupName default to null when the caller omits them.
    /// </summary>
    public sealed record QrPdfEntryItem(string Payload, string Title, string? Username = null, string? GroupName = null);
}
