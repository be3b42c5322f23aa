/*
 * Plain text on the Windows clipboard.
 */
using Windows.ApplicationModel.DataTransfer;

namespace Talvino.App.Helpers;

public static class CopyHelper
{
    /// <summary>The clipboard's text, or an empty string when it holds none.</summary>
    public static async Task<string> GetClipboardTextAsync()
    {
        var content = Clipboard.GetContent();
        return content.Contains(StandardDataFormats.Text) ? await content.GetTextAsync() : string.Empty;
    }

    public static Task SetClipboardTextAsync(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
        Clipboard.Flush();
        return Task.CompletedTask;
    }
}
