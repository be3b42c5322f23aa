/*
 * Declares a positional record whose values are fixed once constructed.
 */
using QRCoder;
using SkiaSharp;
using ZXing.Common;
using ZXing.QrCode;

namespace Talvino.Core.Services
{
    /// <summary>
    /// Username and GroupName default to null when the caller omits them.
    /// </summary>
    public sealed record QrPdfEntryItem(string Payload, string Title, string Username = null, string GroupName = null);
}
