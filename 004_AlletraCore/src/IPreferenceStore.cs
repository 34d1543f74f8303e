namespace Alletra.Core;

/// <summary>Small unprotected settings, by key; setting null removes one.</summary>
public interface IPreferenceStore
{
    string? Get(string key);
    void Set(string key, string? value);
}
