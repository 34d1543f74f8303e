namespace Alletra.Core;

/// <summary>The signed-in Alletra account's access token, or null when nobody is signed in.</summary>
public interface IAccessTokenSource
{
    Task<string?> AccessTokenAsync(CancellationToken cancel);
}
