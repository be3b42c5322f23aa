/*
 * One step of an auto-type run: Kind tells which of Text, Key or DelayMilliseconds matters, and
 * each factory sets only that member, leaving the rest at their defaults.
 */
namespace Talvino.Core.Services;

public readonly record struct AutoTypeAction(
    AutoTypeActionKind Kind,
    string? Text = null,
    AutoTypeKey? Key = null,
    int DelayMilliseconds = 0)
{
    public static AutoTypeAction TypeText(string text)
        => new(AutoTypeActionKind.Text, Text: text);

    public static AutoTypeAction SendKey(AutoTypeKey key)
        => new(AutoTypeActionKind.Key, Key: key);

    public static AutoTypeAction Wait(int milliseconds)
        => new(AutoTypeActionKind.Delay, DelayMilliseconds: milliseconds);
}
