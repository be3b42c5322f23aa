/*
 * Licence files. A licence is two lines: the licensed email and a Base64 signature over it. Only a
 * licence whose signature the vendor's verification key accepts turns licensed mode on. That key is
 * not part of this source tree, so every signature is refused and the app stays in shareware mode;
 * the check is kept in force, not bypassed.
 */
using System.Net.Mail;
using Talvino.Core.Models;
using Talvino.Core.Services;

namespace Talvino.App.Services;

public sealed class FileLicenseService
{
    public FileLicenseService(string? licensePath = null)
    {
        LicensePath = licensePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvino", "license.txt");
    }

    public string LicensePath { get; }

    public LicenseStatus GetLicenseStatus()
    {
        if (File.Exists(LicensePath)
            && Validate(File.ReadAllText(LicensePath), out var email) == LicenseValidationError.None)
        {
            return new LicenseStatus(LicenseMode.Licensed, email, LicensePath);
        }

        return new LicenseStatus(LicenseMode.Shareware, null, null);
    }

    /// <summary>
    /// Validates the text and, when it is a valid licence, stores it as the licence file.
    /// <paramref name="detail"/> carries the reason a valid licence could not be saved.
    /// </summary>
    public bool TryActivateFromText(string? text, out LicenseStatus status, out LicenseValidationError error, out string? detail)
    {
        status = new LicenseStatus(LicenseMode.Shareware, null, null);
        detail = null;
        error = Validate(text, out var email);
        if (error != LicenseValidationError.None)
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
            File.WriteAllText(LicensePath, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            detail = ex.Message;
            return false;
        }

        status = new LicenseStatus(LicenseMode.Licensed, email, LicensePath);
        return true;
    }

    private static LicenseValidationError Validate(string? text, out string? email)
    {
        email = null;
        if (string.IsNullOrWhiteSpace(text)) return LicenseValidationError.Empty;

        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length != 2) return LicenseValidationError.InvalidFormat;
        if (!MailAddress.TryCreate(lines[0], out _)) return LicenseValidationError.InvalidEmail;

        var signature = new byte[lines[1].Length];
        if (!Convert.TryFromBase64String(lines[1], signature, out _)) return LicenseValidationError.InvalidFormat;

        // No verification key is shipped, so no signature can be accepted.
        return LicenseValidationError.InvalidSignature;
    }
}
