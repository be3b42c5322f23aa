/*
 * Enums for what an auto-type run types and each action's kind and key.
 */
namespace Talvino.Core.Services;

public enum AutoTypeMode
{
    FullSequence,
    UsernameOnly,
    PasswordOnly
}

public enum AutoTypeActionKind
{
    Text,
    Key,
    Delay
}

public enum AutoTypeKey
{
    Tab,
    Enter,
    Space,
    Escape,
    Backspace,
    Delete,
    Up,
    Down,
    Left,
    Right
}
