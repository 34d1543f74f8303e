namespace Alletra.Core;

public sealed partial class Copilot
{
    /// <summary>Writes the notes to copilot.json; a Copilot that couldn't read the file leaves it alone.</summary>
    void Save()
    {
        if ( readOnly )
            return;
        string text;
        lock ( gate )
            text = CopilotNote.Encode( notes );
        try
        {
            ProjectBundle.WriteAtomic( FilePath, text );
        }
        catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException )
        {
        }
    }
}
