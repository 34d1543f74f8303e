/*
 * Declares an internal, sealed exception that carries only a message, which it passes unchanged to
 * Exception.
 */
namespace Alletra.App.Film;

internal sealed class FilmFailure : Exception
{
    public FilmFailure(string message) : base(message)
    {
    }
}
