/*
 * Converts an entry's auto-type template into an ordered list of actions: text to type, named key
 * presses, and waits. Parse picks the template by mode and scans it one character at a time,
 * buffering literal text. It hands each braced token to TryResolveToken, which maps it to a key,
 * an entry value, a one-time code, a custom field or a clamped delay. Buffered text is flushed
 * before each resolved token and at the end, so neighbouring literal characters become one text
 * action and the template's order is kept.
 */
using System.Text;
using Talvino.Core.Models;

namespace Talvino.Core.Services;

public sealed class AutoTypeSequenceParser
{
    /// <summary>
    /// Lookups ignore case, so "{tab}" and "{Tab}" both resolve, and several aliases share a key,
    /// such as RETURN and ENTER or BS and BACKSPACE.
    /// </summary>
    private static readonly Dictionary<string, AutoTypeKey> KeyMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["TAB"] = AutoTypeKey.Tab,
        ["ENTER"] = AutoTypeKey.Enter,
        ["RETURN"] = AutoTypeKey.Enter,
        ["SPACE"] = AutoTypeKey.Space,
        ["ESC"] = AutoTypeKey.Escape,
        ["ESCAPE"] = AutoTypeKey.Escape,
        ["BACKSPACE"] = AutoTypeKey.Backspace,
        ["BS"] = AutoTypeKey.Backspace,
        ["DELETE"] = AutoTypeKey.Delete,
        ["DEL"] = AutoTypeKey.Delete,
        ["UP"] = AutoTypeKey.Up,
        ["DOWN"] = AutoTypeKey.Down,
        ["LEFT"] = AutoTypeKey.Left,
        ["RIGHT"] = AutoTypeKey.Right
    };

    private readonly TotpService _totpService;

    /// <summary>
    /// Upper bound for a delay token; larger values are clamped, so "{DELAY 9000}" waits 5000 ms.
    /// </summary>
    public const int MaxDelayMilliseconds = 5_000;
    public const string UsernameOnlySequence = "{USERNAME}{ENTER}";
    public const string PasswordOnlySequence = "{PASSWORD}{ENTER}";

    public AutoTypeSequenceParser(TotpService? totpService = null)
    {
        _totpService = totpService ?? new TotpService();
    }

    public IReadOnlyList<AutoTypeAction> Parse(VaultEntry entry, string? defaultSequence = null, DateTimeOffset? utcNow = null)
        => Parse(entry, AutoTypeMode.FullSequence, defaultSequence, utcNow);

    public IReadOnlyList<AutoTypeAction> Parse(
        VaultEntry entry,
        AutoTypeMode mode,
        string? defaultSequence = null,
        DateTimeOffset? utcNow = null)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Username-only and password-only modes always use their fixed sequences. Other modes use
        // the entry's own sequence, then the caller's default, then username, tab, password,
        // enter, skipping any that are null or whitespace.
        var sequence = mode switch
        {
            AutoTypeMode.UsernameOnly => UsernameOnlySequence,
            AutoTypeMode.PasswordOnly => PasswordOnlySequence,
            _ => !string.IsNullOrWhiteSpace(entry.AutoTypeSequence)
                ? entry.AutoTypeSequence
                : !string.IsNullOrWhiteSpace(defaultSequence)
                    ? defaultSequence
                    : "{USERNAME}{TAB}{PASSWORD}{ENTER}"
        };
        var actions = new List<AutoTypeAction>();
        var literalBuffer = new StringBuilder();

        // Turns all buffered literal text into a single text action. It runs before each resolved
        // token so that text written before the token is typed first.
        void FlushLiterals()
        {
            if (literalBuffer.Length > 0)
            {
                actions.Add(AutoTypeAction.TypeText(literalBuffer.ToString()));
                literalBuffer.Clear();
            }
        }

        for (var i = 0; i < sequence.Length; i++)
        {
            var ch = sequence[i];
            if (ch != '{')
            {
                literalBuffer.Append(ch);
                continue;
            }

            // "{{" types a literal brace; skipping the second brace stops it from being read as
            // the start of a token.
            if (i + 1 < sequence.Length && sequence[i + 1] == '{')
            {
                literalBuffer.Append('{');
                i++;
                continue;
            }

            // With no closing brace, the lone "{" is typed as text and scanning goes on from the
            // next character.
            var closing = sequence.IndexOf('}', i + 1);
            if (closing < 0)
            {
                literalBuffer.Append(ch);
                continue;
            }

            // The token is trimmed, so "{ TAB }" works. An empty "{}" or "{  }" produces nothing
            // at all.
            var token = sequence.Substring(i + 1, closing - i - 1).Trim();
            i = closing; // advance past token
            if (token.Length == 0)
            {
                continue;
            }

            // An unresolved token stays in the literal buffer rather than flushing it, so
            // "a{FOO}b" becomes one text action "a{FOO}b". Because of the trim, "{ FOO }" is typed
            // as "{FOO}".
            if (!TryResolveToken(token, entry, utcNow, out var action))
            {
                // Unknown tokens are typed literally.
                literalBuffer.Append('{').Append(token).Append('}');
                continue;
            }

            FlushLiterals();
            switch (action.Kind)
            {
                // A value that resolves to empty text, such as a missing custom field or a failed
                // one-time code, adds no action. Literals before it have already been flushed.
                case AutoTypeActionKind.Text when action.Text is { Length: 0 }:
                    continue;
                default:
                    actions.Add(action);
                    break;
            }
        }

        FlushLiterals();
        return actions;
    }

    private bool TryResolveToken(string token, VaultEntry entry, DateTimeOffset? utcNow, out AutoTypeAction action)
    {
        if (KeyMap.TryGetValue(token, out var key))
        {
            action = AutoTypeAction.SendKey(key);
            return true;
        }

        if (token.Equals("USERNAME", StringComparison.OrdinalIgnoreCase))
        {
            action = AutoTypeAction.TypeText(entry.Username);
            return true;
        }

        if (token.Equals("PASSWORD", StringComparison.OrdinalIgnoreCase))
        {
            action = AutoTypeAction.TypeText(entry.Password);
            return true;
        }

        if (token.Equals("TITLE", StringComparison.OrdinalIgnoreCase))
        {
            action = AutoTypeAction.TypeText(entry.Title);
            return true;
        }

        if (token.Equals("URL", StringComparison.OrdinalIgnoreCase))
        {
            action = AutoTypeAction.TypeText(entry.Url);
            return true;
        }

        if (token.Equals("TOTP", StringComparison.OrdinalIgnoreCase))
        {
            // If code generation fails, the action is empty text, which Parse then drops.
            var code = _totpService.TryGenerateCode(entry.TotpSecret, utcNow, out var totp) ? totp.Code : string.Empty;
            action = AutoTypeAction.TypeText(code);
            return true;
        }

        if (token.StartsWith("CUSTOM:", StringComparison.OrdinalIgnoreCase))
        {
            // The text after "CUSTOM:" is trimmed and compared with field names ignoring case. The
            // first match wins, and no match gives empty text.
            var fieldName = token["CUSTOM:".Length..].Trim();
            var field = entry.CustomFields.FirstOrDefault(
                f => string.Equals(f.Name, fieldName, StringComparison.OrdinalIgnoreCase));
            action = AutoTypeAction.TypeText(field?.Value ?? string.Empty);
            return true;
        }

        // Accepts "DELAY 500", "DELAY:500" and "DELAY500". A negative value such as "DELAY-5", a
        // bare "DELAY" or "DELAYED" fails here and is typed literally.
        if (token.StartsWith("DELAY", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(token["DELAY".Length..].Trim().TrimStart(':').Trim(), out var delay)
            && delay >= 0)
        {
            action = AutoTypeAction.Wait(Math.Clamp(delay, 0, MaxDelayMilliseconds));
            return true;
        }

        // Returning false tells Parse to keep the braced token as text.
        action = default;
        return false;
    }
}
