/*
 * Encrypts a vault entry, packs the resulting envelope into a small binary header plus raw bytes,
 * and Base45-encodes it behind a version prefix so it fits one QR code. The QR code is then drawn
 * as a PNG or as vector rectangles on PDF pages. Export runs EncryptEntryToPayload (or the
 * password variant), then BuildPayload, CryptoService, EncodeBinaryEnvelope and Base45Encode.
 * Import runs the reverse: image bytes go through ZXing to text, then TryParsePayload,
 * TryDecodeBinaryEnvelope and TryBase45Decode. Payload length decides both which content is kept
 * and which error-correction level the code uses, through the same thresholds.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using Talvino.Core.Localization;
using Talvino.Core.Models;
using QRCoder;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace Talvino.Core.Services;

/// <summary>
/// Builds and decodes an entry's QR payload.
/// </summary>
public sealed class QrEntryService
{
    /// <summary>
    /// Prefix of a QR payload.
    /// </summary>
    public const string PayloadPrefix = "PWQR:2:";

    /// <summary>
    /// Prefix of the legacy JSON format, still read for backward compatibility.
    /// </summary>
    public const string LegacyPayloadPrefix = "PWQR:1:";

    /// <summary>
    /// Written as the first byte of every binary envelope; the decoder rejects any other value, so
    /// changing the layout needs a new value here.
    /// </summary>
    private const byte BinaryFormatVersion = 1;
    /// <summary>
    /// Used only to read the legacy JSON payloads; camelCase means JSON keys like "ciphertext" map
    /// to the envelope's PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
    /// <summary>
    /// Payload length thresholds, in characters, shared by GetEccLevel and EncryptEntryToPayload:
    /// up to 1000 chars gets level Q, up to 2200 gets M, and longer payloads get L.
    /// </summary>
    private const int EccQuartileMaxChars = 1000;
    private const int EccMediumMaxChars = 2200;
    /// <summary>
    /// Payloads longer than this are refused rather than rendered.
    /// </summary>
    private const int EccLowMaxChars = 4100; // the capacity of one QR code at level L

    // Guards against decompression bombs and excessive memory use.
    private const int MaxDecodeImageBytes = 50 * 1024 * 1024; // 50 MB (the compressed input file)
    /// <summary>
    /// Checked from the image header before any pixels are decoded, so an oversized image is
    /// rejected without allocating its bitmap.
    /// </summary>
    private const long MaxDecodeImagePixels = 64_000_000; // 64 MP (an 8K frame, ample for any real QR code)

    /// <summary>
    /// These 45 characters are exactly the QR alphanumeric character set, so the encoded payload,
    /// including the uppercase prefix with its colons, can be stored in the denser alphanumeric
    /// mode.
    /// </summary>
    private const string Base45Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ $%*+-./:";
    /// <summary>
    /// Does all key derivation and encryption; the service itself only packs, encodes and renders.
    /// </summary>
    private readonly CryptoService _crypto;

    /// <summary>
    /// Creates the QR service.
    /// </summary>
    public QrEntryService(CryptoService? crypto = null)
    {
        // A default CryptoService is created when none is supplied, so callers need not pass one.
        _crypto = crypto ?? new CryptoService();
    }

    /// <summary>
    /// Encrypts an entry into a QR payload.
    /// </summary>
    public string EncryptEntryToPayload(VaultEntry entry, byte[] key, byte[] salt, KdfParameters? kdfParams = null, string? groupName = null, QrExportMode mode = QrExportMode.Full)
    {
        // Tries progressively smaller payloads. Full mode first keeps history and notes and
        // accepts them up to the medium limit; otherwise history is dropped and up to the low
        // limit is accepted. For example, a 2500-char full payload is rebuilt without history, and
        // at 3900 chars it is returned and later rendered at level L. Wallet mode has a single
        // attempt. Each retry re-encrypts from scratch.
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(salt);

        // The wallet-compact path uses a separate crypto routine and has no fallback, so anything
        // over the level-L limit fails with its own message.
        if (mode == QrExportMode.Wallet)
        {
            var compact = BuildPayload(entry, key, salt, kdfParams, groupName, includeHistory: false, includeNotes: false, walletCompact: true);
            if (compact.Length <= EccLowMaxChars)
                return compact;

            throw new InvalidOperationException(Strings.Get("Qr_PayloadTooLargeWallet"));
        }

        var payload = BuildPayload(entry, key, salt, kdfParams, groupName, includeHistory: true, includeNotes: true, walletCompact: false);
        if (payload.Length <= EccMediumMaxChars)
            return payload;

        var reduced = BuildPayload(entry, key, salt, kdfParams, groupName, includeHistory: false, includeNotes: true, walletCompact: false);
        if (reduced.Length <= EccLowMaxChars)
            return reduced;

        // Reached when even the history-free payload is too long; notes are never dropped here.
        throw new InvalidOperationException(Strings.Get("Qr_PayloadTooLarge"));
    }

    /// <summary>
    /// Encrypts an entry into a QR payload under a password, generating the salt and key.
    /// </summary>
    public string EncryptEntryToPayloadWithPassword(VaultEntry entry, string password, KdfParameters? kdfParams = null, string? groupName = null, QrExportMode mode = QrExportMode.Full)
    {
        // A fresh salt is generated on every call, so exporting the same entry twice gives
        // different payloads.
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentException.ThrowIfNullOrEmpty(password);

        var salt = _crypto.GenerateSalt();
        // The defaults are resolved here and passed on, so the parameters used to derive the key
        // are the ones recorded in the envelope.
        var normalizedParams = kdfParams ?? new KdfParameters();
        var key = _crypto.DeriveKey(password, salt, normalizedParams);
        try
        {
            return EncryptEntryToPayload(entry, key, salt, normalizedParams, groupName, mode);
        }
        finally
        {
            // Runs even if encryption throws, so the derived key never outlives this call in this
            // array.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Renders a payload as a QR code PNG.
    /// </summary>
    public byte[] GenerateQrPng(string payload, int pixelsPerModule = 8)
    {
        // The payload must be non-empty, and module size is limited to 2..40 pixels; outside that
        // range an ArgumentOutOfRangeException is thrown.
        ArgumentException.ThrowIfNullOrEmpty(payload);

        if (pixelsPerModule < 2 || pixelsPerModule > 40)
            throw new ArgumentOutOfRangeException(nameof(pixelsPerModule));

        // Uses the same length-to-level mapping as the PDF renderer, so PNG and PDF versions of
        // one payload match.
        var eccLevel = GetEccLevel(payload.Length);

        using var generator = new QRCodeGenerator();
        using var qrData = generator.CreateQrCode(payload, eccLevel);
        using var qrCode = new PngByteQRCode(qrData);
        return qrCode.GetGraphic(pixelsPerModule);
    }

    /// <summary>
    /// Maps payload length to error correction: 900 chars gives Q, 1500 gives M, and 3000 gives L.
    /// Shorter payloads get more redundancy because they have room for it in one code.
    /// </summary>
    private static QRCodeGenerator.ECCLevel GetEccLevel(int payloadLength)
    {
        return payloadLength switch
        {
            <= EccQuartileMaxChars => QRCodeGenerator.ECCLevel.Q,
            <= EccMediumMaxChars => QRCodeGenerator.ECCLevel.M,
            _ => QRCodeGenerator.ECCLevel.L
        };
    }

    /// <summary>
    /// Draws the QR matrix as filled vector rectangles instead of an embedded bitmap, so it stays
    /// sharp at any print scale. Each horizontal run of dark modules becomes one rectangle, which
    /// cuts the number of drawing commands.
    /// </summary>
    private static void DrawQrCodeVector(SKCanvas canvas, string payload, float x, float y, float size)
    {
        using var qrGenerator = new QRCodeGenerator();
        using var qrData = qrGenerator.CreateQrCode(payload, GetEccLevel(payload.Length));
        var matrix = qrData.ModuleMatrix;
        var moduleCount = matrix.Count;
        // An empty matrix would make moduleSize a division by zero, so nothing is drawn.
        if (moduleCount == 0) return;

        // Anti-aliasing is off so that module edges stay hard and adjacent rectangles do not leave
        // faint seams.
        using var whitePaint = new SKPaint
        {
            Color = SKColors.White,
            Style = SKPaintStyle.Fill,
            IsAntialias = false
        };
        using var blackPaint = new SKPaint
        {
            Color = SKColors.Black,
            Style = SKPaintStyle.Fill,
            IsAntialias = false
        };

        // The QR code's background; it must be white for the code to scan.
        canvas.DrawRect(x, y, size, size, whitePaint);

        // Modules are square and scaled to fit the requested size; for example, 270 points across
        // 30 modules gives 9 points per module.
        var moduleSize = size / moduleCount;
        for (var rowIndex = 0; rowIndex < moduleCount; rowIndex++)
        {
            var row = matrix[rowIndex];
            var colIndex = 0;
            while (colIndex < moduleCount)
            {
                if (!row[colIndex])
                {
                    colIndex++;
                    continue;
                }

                // Advances colIndex to the end of the dark run; the single rectangle spans from
                // startCol to there.
                var startCol = colIndex;
                while (colIndex < moduleCount && row[colIndex])
                {
                    colIndex++;
                }

                var wTotal = (colIndex - startCol) * moduleSize;
                canvas.DrawRect(x + (startCol * moduleSize), y + (rowIndex * moduleSize), wTotal, moduleSize, blackPaint);
            }
        }
    }

    /// <summary>
    /// Creates an A4 PDF document with the selected entry's QR code.
    /// </summary>
    public byte[] GenerateEntryPdf(string payload, string title, string? username = null, DateTimeOffset? exportedAt = null)
    {
        // Lays out a single A4 card (595×842 points) top-down with a running curY. The header,
        // title, a framed QR panel, optional username, export time and footer note are drawn in
        // that order. Only the payload is required; a blank title becomes the localized
        // placeholder.
        ArgumentException.ThrowIfNullOrEmpty(payload);

        var generatedAt = (exportedAt ?? DateTimeOffset.Now).ToLocalTime();
        var safeTitle = string.IsNullOrWhiteSpace(title) ? Strings.Get("Common_Untitled") : title.Trim();

        using var stream = new MemoryStream();
        var metadata = new SKDocumentPdfMetadata
        {
            Title = $"Talvino QR - {safeTitle}",
            Creator = "Talvino"
        };

        // The document is closed and disposed at the end of this block, before stream.ToArray, so
        // every PDF byte is flushed before the buffer is copied.
        using (var document = SKDocument.CreatePdf(stream, metadata))
        {
            using var canvas = document.BeginPage(595, 842);
            canvas.Clear(SKColors.White);

            // If Arial is unavailable, the default typeface is used instead.
            using var regularTypeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal) ?? SKTypeface.Default;
            using var boldTypeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;

            using var titleFont = new SKFont(boldTypeface, 11, 1, 0);
            using var entryTitleFont = new SKFont(boldTypeface, 18, 1, 0);
            using var metadataFont = new SKFont(regularTypeface, 11, 1, 0);
            using var footerFont = new SKFont(boldTypeface, 11, 1, 0);
            using var smallFont = new SKFont(regularTypeface, 9.5f, 1, 0);

            using var textPaint = new SKPaint { Color = new SKColor(28, 32, 38), IsAntialias = true };
            using var mutedPaint = new SKPaint { Color = new SKColor(95, 105, 118), IsAntialias = true };
            using var accentPaint = new SKPaint { Color = new SKColor(37, 99, 235), IsAntialias = true };
            using var panelPaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
            using var borderPaint = new SKPaint { Color = new SKColor(215, 220, 228), Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };

            // Trace: the header sits at 56, the rule at 82, the title baseline at 128 and the
            // panel top at 152.
            var curY = 56f;

            canvas.DrawText("TALVINO", 56, curY + 11, SKTextAlign.Left, titleFont, accentPaint);
            canvas.DrawText(Strings.Get("QrPdf_BackupCardHeader"), 539, curY + 11, SKTextAlign.Right, metadataFont, mutedPaint);

            curY += 26;
            canvas.DrawLine(56, curY, 539, curY, borderPaint);

            curY += 28;
            // 483 is the width between the 56 and 539 margins, so a long title is cut with an
            // ellipsis instead of overflowing.
            var safeEntryTitle = TruncateToFit(safeTitle, entryTitleFont, 483);
            canvas.DrawText(safeEntryTitle, 297.5f, curY + 18, SKTextAlign.Center, entryTitleFont, textPaint);

            curY += 42;
            const float qrSize = 302;
            // This centers the panel horizontally at x = 146.5.
            const float panelX = (595 - qrSize) / 2f;
            var panelY = curY;

            var panelRect = new SKRect(panelX, panelY, panelX + qrSize, panelY + qrSize);
            canvas.DrawRoundRect(panelRect, 10, 10, panelPaint);
            canvas.DrawRoundRect(panelRect, 10, 10, borderPaint);

            const float vectorQrSize = 270;
            // Inset by 16 on each side: 16 + 270 + 16 fills the 302-point panel.
            DrawQrCodeVector(canvas, payload, panelX + 16, panelY + 16, vectorQrSize);

            // Moves past the 302-point panel plus a 28-point gap, to y = 482.
            curY += 330;

            const float labelX = 80;
            // Values start at x = 215, so 300 points of width end at 515, inside the right margin.
            const float valueMaxWidth = 435 - 135;

            if (!string.IsNullOrWhiteSpace(username))
            {
                canvas.DrawText(Strings.Get("QrPdf_UsernameLabel"), labelX, curY + 11, SKTextAlign.Left, metadataFont, mutedPaint);
                var safeUsername = TruncateToFit(username.Trim(), footerFont, valueMaxWidth);
                canvas.DrawText(safeUsername, labelX + 135, curY + 11, SKTextAlign.Left, footerFont, textPaint);
                // The generation-time row moves up to take this slot when no username is given.
                curY += 24;
            }

            canvas.DrawText(Strings.Get("QrPdf_GeneratedLabel"), labelX, curY + 11, SKTextAlign.Left, metadataFont, mutedPaint);
            canvas.DrawText(generatedAt.ToString("yyyy-MM-dd HH:mm"), labelX + 135, curY + 11, SKTextAlign.Left, metadataFont, textPaint);

            curY += 36;
            canvas.DrawLine(56, curY, 539, curY, borderPaint);

            curY += 16;
            canvas.DrawText(Strings.Get("QrPdf_SingleFooterNote"), 297.5f, curY + 10, SKTextAlign.Center, smallFont, mutedPaint);

            document.EndPage();
            document.Close();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Creates a multi-page PDF with the QR codes of the selected group's entries.
    /// </summary>
    public byte[] GenerateVaultQrPdf(IReadOnlyList<QrPdfEntryItem> items, DateTimeOffset? exportedAt = null, bool includePublicMetadata = true)
    {
        // Buffers the whole PDF in memory and returns its bytes; the stream overload writes
        // directly to the caller's stream.
        using var stream = new MemoryStream();
        GenerateVaultQrPdf(items, stream, exportedAt, includePublicMetadata);
        return stream.ToArray();
    }

    /// <summary>
    /// Lays out six cards per page in a 2×3 grid, filled left to right and then top to bottom, with
    /// fonts and paints shared by all pages. An empty list throws before any PDF is started, so no
    /// empty document is written. The caller keeps ownership of the stream, which is not closed
    /// here.
    /// </summary>
    public void GenerateVaultQrPdf(IReadOnlyList<QrPdfEntryItem> items, Stream outputStream, DateTimeOffset? exportedAt = null, bool includePublicMetadata = true)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(outputStream);

        if (items.Count == 0)
            throw new InvalidOperationException(Strings.Get("QrPdf_NoEntries"));

        const float WriteLeft = 40;
        const float WriteTop = 40;
        const float WriteRight = 555;
        const float WriteBottom = 802;
        const float WriteWidth = WriteRight - WriteLeft;
        const float FooterBlockHeight = 28;
        const float CardGapY = 14;
        const int CardRows = 3;
        const int CardsPerRow = 2;

        var now = (exportedAt ?? DateTimeOffset.Now).ToLocalTime();
        var metadata = new SKDocumentPdfMetadata
        {
            Title = Strings.Format("QrPdf_MultiDocTitle", now.ToString("yyyy-MM-dd")),
            Creator = "Talvino"
        };

        using var document = SKDocument.CreatePdf(outputStream, metadata);
        // For example, 13 items give ceil(13/6) = 3 pages, and the last page holds one card.
        var pageCount = (int)Math.Ceiling(items.Count / 6d);

        using var regularTypeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Normal) ?? SKTypeface.Default;
        using var boldTypeface = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;

        // Fonts are built once per document and reused on every page; building them per page would
        // make dozens of needless native allocations.
        using var headerFont = new SKFont(boldTypeface, 10.5f, 1, 0);
        using var subFont = new SKFont(regularTypeface, 9.5f, 1, 0);
        using var cardTitleFont = new SKFont(boldTypeface, 10.5f, 1, 0);
        using var cardSubFont = new SKFont(regularTypeface, 8.5f, 1, 0);
        using var footerFont = new SKFont(regularTypeface, 8.5f, 1, 0);

        using var textPaint = new SKPaint { Color = new SKColor(28, 32, 38), IsAntialias = true };
        using var mutedPaint = new SKPaint { Color = new SKColor(95, 105, 118), IsAntialias = true };
        using var accentPaint = new SKPaint { Color = new SKColor(37, 99, 235), IsAntialias = true };
        using var panelPaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill, IsAntialias = true };
        using var borderPaint = new SKPaint { Color = new SKColor(215, 220, 228), Style = SKPaintStyle.Stroke, StrokeWidth = 1, IsAntialias = true };

        for (var pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            using var canvas = document.BeginPage(595, 842);
            canvas.Clear(SKColors.White);

            var headerY = WriteTop;
            canvas.DrawText("TALVINO", WriteLeft, headerY + 11, SKTextAlign.Left, headerFont, accentPaint);
            canvas.DrawText(
                Strings.Format("QrPdf_MultiPageHeaderFormat", now.ToString("yyyy-MM-dd HH:mm"), pageIndex + 1, pageCount),
                WriteRight, headerY + 11, SKTextAlign.Right, subFont, mutedPaint);

            headerY += 20;
            canvas.DrawLine(WriteLeft, headerY, WriteRight, headerY, borderPaint);

            // Card sizes are derived from the usable area. contentTop = 76 and footerTop = 774
            // leave 698 points; cardHeight = (698 − 28) / 3 ≈ 223.3 and cardWidth = (515 − 16) / 2
            // = 249.5.
            var contentTop = headerY + 16;
            var footerTop = WriteBottom - FooterBlockHeight;
            var availableHeight = footerTop - contentTop;

            const float gapX = 16;
            var cardWidth = (WriteWidth - gapX) / 2f;
            var cardHeight = ((availableHeight - (CardGapY * (CardRows - 1))) / CardRows);
            // The QR side is the smaller of the width and height budgets, leaving room below it
            // for the title and meta lines; with the sizes above it is min(213.5, 169.3) ≈ 169.3,
            // so height limits it.
            var qrSize = Math.Min(cardWidth - 36, cardHeight - 54);

            var pageStart = pageIndex * 6;
            // Only the last page can hold fewer than six cards.
            var pageItems = Math.Min(6, items.Count - pageStart);

            for (var localIndex = 0; localIndex < pageItems; localIndex++)
            {
                var item = items[pageStart + localIndex];
                // localIndex 3, for example, goes to column 1, row 1.
                var columnIndex = localIndex % CardsPerRow;
                var rowIndex = localIndex / CardsPerRow;
                var cardX = WriteLeft + (columnIndex * (cardWidth + gapX));
                var cardY = contentTop + (rowIndex * (cardHeight + CardGapY));

                var cardRect = new SKRect(cardX, cardY, cardX + cardWidth, cardY + cardHeight);
                canvas.DrawRoundRect(cardRect, 8, 8, panelPaint);
                canvas.DrawRoundRect(cardRect, 8, 8, borderPaint);

                var qrX = cardX + ((cardWidth - qrSize) / 2);
                var qrY = cardY + 10;
                DrawQrCodeVector(canvas, item.Payload, qrX, qrY, qrSize);

                var title = string.IsNullOrWhiteSpace(item.Title) ? Strings.Get("Common_Untitled") : item.Title.Trim();
                var qrBottom = qrY + qrSize;
                var textY = qrBottom + 6;
                title = TruncateToFit(title, cardTitleFont, cardWidth - 20);
                canvas.DrawText(title, cardX + (cardWidth / 2), textY + 11, SKTextAlign.Center, cardTitleFont, textPaint);

                // When public metadata is off, only the title is printed next to the QR code,
                // leaving the group and username off the paper.
                if (includePublicMetadata)
                {
                    var metaParts = new List<string>(2);
                    if (!string.IsNullOrWhiteSpace(item.GroupName)) metaParts.Add(item.GroupName.Trim());
                    if (!string.IsNullOrWhiteSpace(item.Username)) metaParts.Add(item.Username.Trim());

                    if (metaParts.Count > 0)
                    {
                        var meta = TruncateToFit(string.Join(" • ", metaParts), cardSubFont, cardWidth - 20);
                        canvas.DrawText(meta, cardX + (cardWidth / 2), textY + 16 + 9, SKTextAlign.Center, cardSubFont, mutedPaint);
                    }
                }
            }

            var footerY = WriteBottom - 16;
            canvas.DrawLine(WriteLeft, footerY - 6, WriteRight, footerY - 6, borderPaint);
            canvas.DrawText(
                Strings.Get("QrPdf_MultiFooterNote"), WriteWidth / 2f + WriteLeft, footerY + 9, SKTextAlign.Center, footerFont, mutedPaint);

            document.EndPage();
        }

        // Close finalizes the PDF into the caller's stream once all pages are ended.
        document.Close();
    }

    /// <summary>
    /// Tries to parse scanned text into an encrypted envelope.
    /// </summary>
    public bool TryParsePayload(string qrText, out EncryptedVaultEnvelope? envelope)
    {
        // Recognizes the current prefix first and decodes its Base45 binary. Otherwise it accepts
        // the legacy prefix followed by camelCase JSON. Any other text, blank input, malformed
        // JSON, or an envelope without ciphertext or nonce yields false instead of an exception.
        envelope = null;
        if (string.IsNullOrWhiteSpace(qrText))
            return false;

        // Trimmed so that whitespace or a newline added by a scanner does not break the prefix
        // match.
        var trimmed = qrText.Trim();

        if (trimmed.StartsWith(PayloadPrefix, StringComparison.Ordinal))
            return TryDecodeBinaryEnvelope(trimmed[PayloadPrefix.Length..], out envelope);

        if (!trimmed.StartsWith(LegacyPayloadPrefix, StringComparison.Ordinal))
            return false;

        var payload = trimmed[LegacyPayloadPrefix.Length..];
        if (string.IsNullOrWhiteSpace(payload))
            return false;

        try
        {
            var parsedEnvelope = JsonSerializer.Deserialize<EncryptedVaultEnvelope>(payload, CompactJsonOptions);
            if (parsedEnvelope == null)
                return false;

            if (string.IsNullOrWhiteSpace(parsedEnvelope.Ciphertext) || string.IsNullOrWhiteSpace(parsedEnvelope.Nonce))
                return false;

            envelope = parsedEnvelope;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes the QR codes in a PNG or JPG image.
    /// </summary>
    public IReadOnlyList<string> DecodeQrTextsFromImage(byte[] imageBytes)
    {
        // An empty array returns an empty list, while an oversized or undecodable image throws
        // InvalidDataException. The result has blank texts removed and duplicates removed by
        // ordinal comparison, since one photo may show the same code twice.
        ArgumentNullException.ThrowIfNull(imageBytes);
        if (imageBytes.Length == 0)
            return Array.Empty<string>();

        if (imageBytes.Length > MaxDecodeImageBytes)
            throw new InvalidDataException(Strings.Get("Qr_ImageReadFailed"));

        using var inputStream = new MemoryStream(imageBytes, writable: false);
        using var codec = SKCodec.Create(inputStream);
        // The product is taken as long because, for example, 50000 × 50000 = 2.5 billion overflows
        // int.
        if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0
            || (long)codec.Info.Width * codec.Info.Height > MaxDecodeImagePixels)
        {
            throw new InvalidDataException(Strings.Get("Qr_ImageReadFailed"));
        }

        using var bitmap = SKBitmap.Decode(codec);
        if (bitmap == null)
            throw new InvalidDataException(Strings.Get("Qr_ImageReadFailed"));

        // Restricted to QR codes, with rotation, harder search and inverted colors enabled, so
        // photographed or light-on-dark prints are still found.
        var barcodeReader = new ZXing.SkiaSharp.BarcodeReader
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                PossibleFormats = [BarcodeFormat.QR_CODE],
                TryHarder = true,
                TryInverted = true
            }
        };

        var results = barcodeReader.DecodeMultiple(bitmap);
        if (results == null || results.Length == 0)
        {
            // Falls back to a single-code decode when the multi-code pass finds nothing.
            var singleResult = barcodeReader.Decode(bitmap);
            return singleResult != null && !string.IsNullOrWhiteSpace(singleResult.Text) ? [singleResult.Text] : Array.Empty<string>();
        }

        return results
            .Select(r => r.Text)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Tries to decode a PNG or JPG image and returns the valid envelopes in it.
    /// </summary>
    public IReadOnlyList<EncryptedVaultEnvelope> DecodeEnvelopesFromImage(byte[] imageBytes)
    {
        // Image errors propagate from the text decode, but texts that are not valid payloads are
        // skipped silently, so a photo with unrelated QR codes returns only the envelopes that
        // parse.
        var texts = DecodeQrTextsFromImage(imageBytes);
        var envelopes = new List<EncryptedVaultEnvelope>();

        foreach (var text in texts)
        {
            if (TryParsePayload(text, out var envelope) && envelope != null)
            {
                envelopes.Add(envelope);
            }
        }

        return envelopes;
    }

    /// <summary>
    /// Both branches return the current prefix plus the Base45 binary envelope. The normal branch
    /// encrypts a one-entry VaultData holding a trimmed copy of the entry. A group is included only
    /// when the entry has a GroupId and a non-blank name was passed, so the importer can recreate
    /// that group.
    /// </summary>
    private string BuildPayload(VaultEntry entry, byte[] key, byte[] salt, KdfParameters? kdfParams, string? groupName, bool includeHistory, bool includeNotes, bool walletCompact)
    {
        if (walletCompact)
        {
            var compactEnvelope = _crypto.EncryptCompactWalletEntry(entry, key, salt, kdfParams);
            return PayloadPrefix + EncodeBinaryEnvelope(compactEnvelope);
        }

        var cloned = CloneEntry(entry, includeHistory, includeNotes, walletCompact: false);
        var data = new VaultData { Entries = [cloned] };
        if (cloned.GroupId.HasValue && !string.IsNullOrWhiteSpace(groupName))
        {
            data.Groups.Add(new VaultGroup { Id = cloned.GroupId.Value, Name = groupName });
        }

        var envelope = _crypto.EncryptVault(data, key, salt, kdfParams);
        return PayloadPrefix + EncodeBinaryEnvelope(envelope);
    }

    /// <summary>
    /// Builds a new entry with new custom-field and history lists, so trimming never touches the
    /// source. Excluded notes become an empty string and excluded history an empty list. In compact
    /// mode the identity, layout, icon, auto-type and timestamp fields are reset to defaults.
    /// </summary>
    private static VaultEntry CloneEntry(VaultEntry source, bool includeHistory, bool includeNotes, bool walletCompact)
    {
        return new VaultEntry
        {
            Id = walletCompact ? Guid.Empty : source.Id,
            GroupId = walletCompact ? null : source.GroupId,
            Title = source.Title,
            Username = source.Username,
            Password = source.Password,
            Url = source.Url,
            Notes = includeNotes ? source.Notes : string.Empty,
            IconName = walletCompact ? string.Empty : source.IconName,
            IconColor = walletCompact ? null : source.IconColor,
            SortIndex = walletCompact ? 0 : source.SortIndex,
            IsFavorite = !walletCompact && source.IsFavorite,
            FavoriteSortIndex = walletCompact ? 0 : source.FavoriteSortIndex,
            TotpSecret = source.TotpSecret,
            EntryType = source.EntryType,
            CustomFields = source.CustomFields.Select(f => new CustomField
            {
                Name = f.Name,
                Value = f.Value,
                IsHidden = f.IsHidden
            }).ToList(),
            PasswordHistory = includeHistory
                ? source.PasswordHistory.Select(h => new PasswordHistoryEntry
                {
                    Password = h.Password,
                    ChangedAt = h.ChangedAt
                }).ToList()
                : [],
            RequireMasterPasswordReprompt = !walletCompact && source.RequireMasterPasswordReprompt,
            AutoTypeEnabled = !walletCompact && source.AutoTypeEnabled,
            AutoTypeSequence = walletCompact ? string.Empty : source.AutoTypeSequence,
            AutoTypeWindowTitlePattern = walletCompact ? string.Empty : source.AutoTypeWindowTitlePattern,
            CreatedAt = walletCompact ? default : source.CreatedAt,
            UpdatedAt = walletCompact ? default : source.UpdatedAt
        };
    }

    /// <summary>
    /// Binary layout: byte 0 is the format version, bytes 1–4 hold the memory size in KB
    /// (big-endian int32), bytes 5–6 the iterations (big-endian uint16), and byte 7 the
    /// parallelism. Bytes 8–10 hold the salt, nonce and tag lengths, followed by salt, nonce, tag
    /// and ciphertext back to back. The ciphertext length is not stored; it is whatever follows the
    /// tag.
    /// </summary>
    private static string EncodeBinaryEnvelope(EncryptedVaultEnvelope envelope)
    {
        var salt = Convert.FromBase64String(envelope.Salt);
        var nonce = Convert.FromBase64String(envelope.Nonce);
        var tag = Convert.FromBase64String(envelope.Tag);
        var ciphertext = Convert.FromBase64String(envelope.Ciphertext);

        // Each length must fit its one-byte header field; a longer salt, nonce or tag throws
        // instead of being truncated.
        if (salt.Length > byte.MaxValue || nonce.Length > byte.MaxValue || tag.Length > byte.MaxValue)
            throw new InvalidOperationException(Strings.Get("Qr_InvalidCryptoMetadataLength"));

        var binary = new byte[1 + 4 + 2 + 1 + 1 + 1 + 1 + salt.Length + nonce.Length + tag.Length + ciphertext.Length];
        binary[0] = BinaryFormatVersion;
        BinaryPrimitives.WriteInt32BigEndian(binary.AsSpan(1, 4), envelope.KdfParams.MemorySizeKb);
        // Iterations and parallelism are clamped to fit their 2-byte and 1-byte fields.
        BinaryPrimitives.WriteUInt16BigEndian(binary.AsSpan(5, 2), (ushort)Math.Clamp(envelope.KdfParams.Iterations, 1, ushort.MaxValue));
        binary[7] = (byte)Math.Clamp(envelope.KdfParams.DegreeOfParallelism, 1, byte.MaxValue);
        binary[8] = (byte)salt.Length;
        binary[9] = (byte)nonce.Length;
        binary[10] = (byte)tag.Length;

        var offset = 11;
        salt.CopyTo(binary.AsSpan(offset));
        offset += salt.Length;
        nonce.CopyTo(binary.AsSpan(offset));
        offset += nonce.Length;
        tag.CopyTo(binary.AsSpan(offset));
        offset += tag.Length;
        ciphertext.CopyTo(binary.AsSpan(offset));

        return Base45Encode(binary);
    }

    /// <summary>
    /// Reverses EncodeBinaryEnvelope and returns false on any bad input. Accepted KDF ranges are
    /// memory 1..1048576 KB, iterations 1..32 and parallelism 1..16, and all three lengths must be
    /// non-zero.
    /// </summary>
    private static bool TryDecodeBinaryEnvelope(string encoded, out EncryptedVaultEnvelope? envelope)
    {
        envelope = null;
        if (!TryBase45Decode(encoded, out var binary))
            return false;
        if (binary.Length < 11 || binary[0] != BinaryFormatVersion)
            return false;

        var memoryKb = BinaryPrimitives.ReadInt32BigEndian(binary.AsSpan(1, 4));
        var iterations = BinaryPrimitives.ReadUInt16BigEndian(binary.AsSpan(5, 2));
        var parallelism = binary[7];
        var saltLen = binary[8];
        var nonceLen = binary[9];
        var tagLen = binary[10];

        if (memoryKb is < 1 or > 1_048_576
            || iterations is < 1 or > 32
            || parallelism is < 1 or > 16
            || saltLen == 0
            || nonceLen == 0
            || tagLen == 0)
        {
            return false;
        }

        var minLen = 11 + saltLen + nonceLen + tagLen;
        // Requires at least one ciphertext byte. With lengths 16, 12 and 16, minLen is 55, so at
        // least 56 bytes are needed.
        if (binary.Length <= minLen)
            return false;

        var offset = 11;
        var salt = binary.AsSpan(offset, saltLen);
        offset += saltLen;
        var nonce = binary.AsSpan(offset, nonceLen);
        offset += nonceLen;
        var tag = binary.AsSpan(offset, tagLen);
        offset += tagLen;
        var ciphertext = binary.AsSpan(offset);

        // Version and KDF name are not in the binary format, so they are filled in with fixed
        // values.
        envelope = new EncryptedVaultEnvelope
        {
            Version = 1,
            Kdf = "Argon2id",
            KdfParams = new KdfParameters
            {
                MemorySizeKb = memoryKb,
                Iterations = iterations,
                DegreeOfParallelism = parallelism
            },
            Salt = Convert.ToBase64String(salt),
            Nonce = Convert.ToBase64String(nonce),
            Tag = Convert.ToBase64String(tag),
            Ciphertext = Convert.ToBase64String(ciphertext)
        };
        return true;
    }

    /// <summary>
    /// Each byte pair becomes three characters with the least significant digit first, and a
    /// trailing odd byte becomes two characters. For example, 0x41 0x42 gives 16706 = 11 + 11·45 +
    /// 8·2025, which encodes as "BB8", and the single byte 255 gives 30 + 5·45, which encodes as
    /// "U5".
    /// </summary>
    private static string Base45Encode(ReadOnlySpan<byte> data)
    {
        // Sized for full triples; an odd length uses one fewer character, so only the first pos
        // characters are returned.
        var output = new char[((data.Length + 1) / 2) * 3];
        var pos = 0;
        for (var i = 0; i < data.Length; i += 2)
        {
            if (i + 1 < data.Length)
            {
                var value = (data[i] << 8) | data[i + 1];
                var c = value / (45 * 45);
                var rem = value % (45 * 45);
                var b = rem / 45;
                var a = rem % 45;
                output[pos++] = Base45Alphabet[a];
                output[pos++] = Base45Alphabet[b];
                output[pos++] = Base45Alphabet[c];
            }
            else
            {
                var value = data[i];
                var b = value / 45;
                var a = value % 45;
                output[pos++] = Base45Alphabet[a];
                output[pos++] = Base45Alphabet[b];
            }
        }
        return new string(output, 0, pos);
    }

    /// <summary>
    /// Reads triples as two bytes and a final pair as one byte. A length of the form 3k+1 cannot
    /// come from the encoder and is rejected, as is any character outside the alphabet.
    /// </summary>
    private static bool TryBase45Decode(ReadOnlySpan<char> input, out byte[] result)
    {
        result = Array.Empty<byte>();
        if (input.Length == 0 || input.Length % 3 == 1)
            return false;

        var bytes = new List<byte>((input.Length / 3) * 2 + 1);
        for (var i = 0; i < input.Length; i += 3)
        {
            if (input.Length - i >= 3)
            {
                var a = Base45Alphabet.IndexOf(input[i]);
                var b = Base45Alphabet.IndexOf(input[i + 1]);
                var c = Base45Alphabet.IndexOf(input[i + 2]);
                if (a < 0 || b < 0 || c < 0)
                    return false;

                var value = a + (b * 45) + (c * 45 * 45);
                // Three characters can reach 91124, so values above 16 bits are rejected.
                if (value > 0xFFFF)
                    return false;

                bytes.Add((byte)(value >> 8));
                bytes.Add((byte)(value & 0xFF));
            }
            else
            {
                var a = Base45Alphabet.IndexOf(input[i]);
                var b = Base45Alphabet.IndexOf(input[i + 1]);
                if (a < 0 || b < 0)
                    return false;

                var value = a + (b * 45);
                // For example, "::" is 44 + 44·45 = 2024, which does not fit in one byte and is
                // rejected.
                if (value > 0xFF)
                    return false;

                bytes.Add((byte)value);
            }
        }

        result = bytes.ToArray();
        return true;
    }

    /// <summary>
    /// Cuts text with an ellipsis so that it fits the given width.
    /// </summary>
    private static string TruncateToFit(string text, SKFont font, float maxWidth)
    {
        // Removes one character at a time from the end and trims trailing spaces before adding
        // "...", stopping at the first version that fits. If even one character plus the ellipsis
        // is too wide, it returns "..." alone. A long text costs one measurement per removed
        // character.
        if (font.MeasureText(text) <= maxWidth)
            return text;

        var length = text.Length;
        while (length > 1)
        {
            length--;
            var truncated = text[..length].TrimEnd() + "...";
            if (font.MeasureText(truncated) <= maxWidth)
                return truncated;
        }

        return "...";
    }
}
