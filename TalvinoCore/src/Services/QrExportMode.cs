/*
 * QR export modes; Wallet is value 0 and so the default.
 */
namespace Talvino.Core.Services;

public enum QrExportMode
{
    Wallet,

    Full
}
