namespace Alletra.Core;

/// <summary>Claude, however it is reached: the router in the app, a fake in tests.</summary>
public interface IClaude
{
    Task<ClaudeReply> CompleteAsync(ClaudeRequest request, CancellationToken cancel = default);
    IAsyncEnumerable<ClaudeStreamItem> StreamAsync(ClaudeRequest request, CancellationToken cancel = default);
}
