namespace Alletra.Core;

/// <summary>Where keys and sign-in tokens are kept, by name.</summary>
public interface ISecretStore
{
    string? Read(string name);
    void Write(string name, string value);
    void Delete(string name);
}
