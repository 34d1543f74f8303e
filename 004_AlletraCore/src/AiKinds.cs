namespace Alletra.Core;

/// <summary>What an AI-made component is; see <see cref="AiComponentKinds"/>.</summary>
public enum AiComponentKind
{
    Auto,
    Slide,
    Title,
    LowerThird,
    Callout,
    Cta,
    Overlay,
    Graphic,
}

/// <summary>How a component is made: an editable design, a generated image, or a motion graphic.</summary>
public enum AiCreateMode
{
    Design,
    Images,
    Motion,
}

public enum ImageProvider
{
    Gemini,
    OpenAi,
}

/// <summary>A provider the person can connect with a key of their own.</summary>
public enum IntegrationProvider
{
    Claude,
    ElevenLabs,
    Gemini,
    OpenAi,
}
