/*
 * The app's own settings, kept in a JSON file by AppSettingsService. A new instance holds the
 * defaults that a first start uses.
 */
using System.Text.Json.Serialization;
using Talvino.Core.Models;

namespace Talvino.App.Services;

public sealed class AppSettings
{
    /// <summary>A language code, or "auto" to follow the system language.</summary>
    public string Language { get; set; } = "auto";

    /// <summary>"System", "Light" or "Dark".</summary>
    public string ThemeMode { get; set; } = "System";

    public bool AutoLockOnIdle { get; set; } = true;

    public int AutoLockIdleMinutes { get; set; } = 15;

    public bool AutoLockOnMinimize { get; set; }

    public bool AutoLockOnSleep { get; set; } = true;

    public bool AutoLockOnScreenLock { get; set; } = true;

    public bool SystemTrayEnabled { get; set; } = true;

    public bool MinimizeToTray { get; set; }

    public bool CloseToTray { get; set; }

    public bool RequireMasterPasswordOnStartup { get; set; } = true;

    public bool AutoTypeEnabled { get; set; } = true;

    public string AutoTypeHotkey { get; set; } = "Ctrl+Shift+A";

    public string AutoTypeUsernameHotkey { get; set; } = "Ctrl+Shift+U";

    public string AutoTypePasswordHotkey { get; set; } = "Ctrl+Shift+P";

    public bool AutoTypeConfirmBeforeTyping { get; set; }

    /// <summary>The sequence typed for entries without their own; null uses the parser's default.</summary>
    public string? AutoTypeDefaultSequence { get; set; }

    public Guid? LastSelectedEntryId { get; set; }

    public Guid? LastSelectedGroupId { get; set; }

    public Dictionary<Guid, bool> GroupExpandedStates { get; set; } = new();

    public bool IsFavoritesExpanded { get; set; }

    /// <summary>
    /// Browser extensions allowed to talk to the app. Never written in plain text: the file keeps
    /// them only in <see cref="ProtectedPairedBrowserClients"/>.
    /// </summary>
    [JsonIgnore]
    public List<PairedBrowserClient> PairedBrowserClients { get; set; } = new();

    /// <summary>Base64 of the protected JSON of <see cref="PairedBrowserClients"/>.</summary>
    public string? ProtectedPairedBrowserClients { get; set; }
}
