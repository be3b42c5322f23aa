/*
 * The clipboard part of CustomFieldItemViewModel; it needs the Windows clipboard, so the view-model
 * tests build without it.
 */
using Talvino.App.Helpers;

namespace Talvino.App.ViewModels;

public sealed partial class CustomFieldItemViewModel
{
    /// <summary>
    /// Puts the value on the clipboard and returns it, so the caller can later clear the clipboard
    /// only if it still holds this value.
    /// </summary>
    public string Copy()
    {
        var value = Value;
        _ = CopyHelper.SetClipboardTextAsync(value);
        return value;
    }
}
