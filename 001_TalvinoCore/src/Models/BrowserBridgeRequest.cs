namespace Talvino.Core.Models;

/// <summary>A message from the browser extension to the app.</summary>
public sealed class BrowserBridgeRequest
{
    public string RequestId { get; set; } = string.Empty;

    public string? ClientId { get; set; }

    public string? ClientName { get; set; }
}
