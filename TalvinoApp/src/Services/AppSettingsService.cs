/*
 * Reads and writes AppSettings as JSON, by default in settings.json under the user's local
 * application data. The paired browser clients pass through the protect and unprotect functions
 * that the caller hands in, so they are stored only in protected form.
 */
using System.Text.Json;
using Talvino.Core.Models;

namespace Talvino.App.Services;

public sealed class AppSettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly string[] ThemeModes = ["System", "Light", "Dark"];

    private readonly string _path;
    private readonly Func<byte[], byte[]> _protect;
    private readonly Func<byte[], byte[]> _unprotect;

    public AppSettingsService(string? path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talvino", "settings.json");
        _protect = protect;
        _unprotect = unprotect;
    }

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public AppSettings Load()
    {
        AppSettings settings;
        try
        {
            settings = File.Exists(_path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), JsonOptions) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }

        settings.ThemeMode = NormalizeThemeMode(settings.ThemeMode);
        settings.AutoLockIdleMinutes = NormalizeAutoLockIdleMinutes(settings.AutoLockIdleMinutes);
        settings.GroupExpandedStates ??= new();
        settings.PairedBrowserClients = ReadPairedClients(settings.ProtectedPairedBrowserClients);
        return settings;
    }

    public void Save(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.ProtectedPairedBrowserClients = settings.PairedBrowserClients.Count == 0
            ? null
            : Convert.ToBase64String(_protect(JsonSerializer.SerializeToUtf8Bytes(settings.PairedBrowserClients)));

        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tempPath = _path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(tempPath, _path, overwrite: true);
    }

    /// <summary>An unknown or blank mode gives "System"; a known one gets its canonical case.</summary>
    public static string NormalizeThemeMode(string? themeMode) =>
        ThemeModes.FirstOrDefault(m => string.Equals(m, themeMode?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "System";

    /// <summary>Keeps the idle timeout between 1 minute and 24 hours.</summary>
    public static int NormalizeAutoLockIdleMinutes(int minutes) => Math.Clamp(minutes, 1, 1440);

    private List<PairedBrowserClient> ReadPairedClients(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64))
        {
            return new();
        }

        // A file from another user or machine can't be unprotected; its pairings are dropped and
        // the extension pairs again.
        try
        {
            return JsonSerializer.Deserialize<List<PairedBrowserClient>>(_unprotect(Convert.FromBase64String(protectedBase64))) ?? new();
        }
        catch (Exception ex) when (ex is FormatException or JsonException or System.Security.Cryptography.CryptographicException)
        {
            return new();
        }
    }
}
