/*
 * Builds the list of music tracks to offer. It starts with the built-in tracks from
 * SoundLibrary.Music and then adds audio files found in the user's Videos\Alletra\Music folder.
 * Files are filtered by extension and sorted by name without regard to case. A file track's Id is
 * its full path. A built-in track's Id is a library id that File resolves to a temp copy only when
 * the track is chosen.
 */
namespace Alletra.App.UI.Launch;

sealed record MusicTrack(string Id,string Name,string? Mood,bool Stomp,bool BuiltIn,
    double Seconds,string? Detail);

static class MusicCatalog
{
    public static string Folder=>Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"Alletra","Music");

    public static IReadOnlyList<MusicTrack> Tracks(bool textOnly)
    {
        var all=new List<MusicTrack>();
        foreach(var t in Alletra.Core.SoundLibrary.Music)
        {
            // The mood is the text before the first '·' in Detail, trimmed. If there is no '·',
            // the whole Detail is used, e.g. "Calm · Piano" gives "Calm".
            string mood=t.Detail.Split('·')[0].Trim();
            all.Add(new(t.Id,t.Name,mood,false,true,t.Length,t.Detail));
        }
        try
        {
            // If listing the folder fails with an IO or access error, the built-in tracks are
            // still returned. Any other exception still propagates.
            if(Directory.Exists(Folder))
                foreach(var f in Directory.EnumerateFiles(Folder)
                    .Where(f=>Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f=>f,StringComparer.OrdinalIgnoreCase))
                {
                    bool stomp=LaunchCreatorModel.IsStomp(f);
                    // User files have no known length (0) and an empty detail. Their mood is
                    // "Stomp" only when IsStomp accepts the path, and null otherwise.
                    all.Add(new(f,Pretty(Path.GetFileNameWithoutExtension(f)),
                        stomp?"Stomp":null,stomp,false,0,""));
                }
        }
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){}
        // OrderByDescending is a stable sort, so this only moves Stomp tracks to the front and
        // keeps the original order inside each group.
        return textOnly?all.OrderByDescending(t=>t.Stomp).ToList():all;
    }

    /// <summary>
    /// Turns underscores and hyphens into spaces and capitalises each word, e.g. "night_drive-2"
    /// gives "Night Drive 2". Empty entries are dropped, so w[0] always exists.
    /// </summary>
    static string Pretty(string stem)=>string.Join(' ',stem.Replace('_',' ').Replace('-',' ')
        .Split(' ',StringSplitOptions.RemoveEmptyEntries)
        .Select(w=>char.ToUpperInvariant(w[0])+w[1..]));

    // Built-ins have no file on disk — render a temp copy only when chosen.
    public static string? File(MusicTrack t)=>t.BuiltIn
        ?Alletra.Core.SoundLibrary.EnsureFile(System.IO.Path.Combine(
            System.IO.Path.GetTempPath(),"AlletraSounds"),t.Id)
        :System.IO.File.Exists(t.Id)?t.Id:null;

    /// <summary>
    /// Matched against the lowercased extension, so ".MP3" files are included too.
    /// </summary>
    static readonly string[] Extensions={".mp3",".wav",".m4a",".aac",".wma",".flac"};
}
