namespace Alletra.Core;

/// <summary>Decides whether a paid request may go ahead; throws OperationCanceledException when not.</summary>
public interface ICreditGate
{
    /// <summary>Whose credits an approval is for; a change voids an approval in flight.</summary>
    string? CurrentKey { get; }
    Task AuthorizeAsync(CancellationToken cancel);
}
