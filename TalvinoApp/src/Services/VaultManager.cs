/*
 * MainWindow declares a field of this type but calls no member of it, so the type is empty.
 */
namespace Talvino.App.Services;

public sealed class VaultManager
{
}
