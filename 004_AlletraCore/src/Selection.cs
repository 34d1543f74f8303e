namespace Alletra.Core;

public readonly record struct Selection(SelectionKind Kind, Guid Id)
{
    public static readonly Selection None = new(SelectionKind.None, Guid.Empty);
}
