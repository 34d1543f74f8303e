using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Alletra.Core;

public static class IntegrationProviders
{
    public static string Id(this IntegrationProvider p) => p switch
    {
        IntegrationProvider.Gemini => "gemini",
        IntegrationProvider.Claude => "anthropic",
        IntegrationProvider.ElevenLabs => "elevenlabs",
        _ => "openai",
    };

    public static string Title(this IntegrationProvider p) => p switch
    {
        IntegrationProvider.Gemini => "Nano Banana",
        IntegrationProvider.Claude => "Claude",
        IntegrationProvider.ElevenLabs => "ElevenLabs",
        _ => "OpenAI Images",
    };

    /// What the connection is used for, in one short line — the people deciding whether to connect
    /// want to know what they'd be handing over it, not which product it belongs to.
    public static string Detail(this IntegrationProvider p) => p switch
    {
        IntegrationProvider.Gemini => "Image generation with Google Gemini",
        IntegrationProvider.Claude => "Scripts, storyboards, and creative direction",
        IntegrationProvider.ElevenLabs => "AI narration and voice previews",
        _ => "Image generation with GPT Image",
    };

    /// The company behind the provider, named plainly, for anyone weighing up whose service it is.
    public static string Maker(this IntegrationProvider p) => p switch
    {
        IntegrationProvider.Gemini => "Google",
        IntegrationProvider.Claude => "Anthropic",
        IntegrationProvider.ElevenLabs => "ElevenLabs",
        _ => "OpenAI",
    };

    /// The name each provider's key is stored under.
    public static string KeyName(this IntegrationProvider p) => p switch
    {
        IntegrationProvider.Gemini => "gemini",
        IntegrationProvider.Claude => "personal-anthropic",
        IntegrationProvider.ElevenLabs => "personal-elevenlabs",
        _ => "openai",
    };
}
