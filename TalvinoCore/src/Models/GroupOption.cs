namespace Talvino.Core.Models;

/// <summary>
/// A folder choice for an entry's group picker; it shows as its name.
/// </summary>
public sealed record GroupOption(Guid? Id, string Name)
{
    public override string ToString() => Name;
}
