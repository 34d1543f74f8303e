namespace Alletra.Core;

/// <summary>Keeps the cloud session and the PKCE verifier of a sign-in under way.</summary>
public interface ISessionStore
{
    string? Load();
    void Save(string json);
    void Clear();
    string? LoadVerifier();
    void SaveVerifier(string? verifier);
}
