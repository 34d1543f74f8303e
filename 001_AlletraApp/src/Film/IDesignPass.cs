namespace Alletra.App.Film;

/// <summary>The planning step that designs every shot's boards before the film is animated.</summary>
public interface IDesignPass
{
    Task<DesignPassResult> Run(DesignPassInput input, Action<string> progress, CancellationToken cancel);
}
