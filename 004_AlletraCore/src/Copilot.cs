using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>
/// The Copilot: notes pinned to moments of a project, worked on one at a time, each turned
/// into edits, generated layers or a reply under the note. Every change to the open document
/// can be undone; finished work waits to be accepted.
/// </summary>
public sealed partial class Copilot
{
    public TimeSpan Pace { get; set; } = TimeSpan.FromMilliseconds( 350 );

    /// <summary>A plain-English step shown while a note is being worked on.</summary>
    public sealed record Step( string Text, DateTime Date );

    readonly ICopilotHost host;
    readonly Func<DateTime> now;
    readonly List<CopilotNote> notes = new();
    readonly Dictionary<Guid, ProjectDocument> before = new();
    readonly Dictionary<Guid, ProjectDocument> applied = new();
    readonly Dictionary<Guid, DateTime> started = new();
    readonly List<Guid> order = new();
    readonly List<Guid> filmChanges = new();
    readonly List<Guid> queue = new();
    readonly object gate = new();
    Task drain = Task.CompletedTask;
    CancellationTokenSource? running;
    bool readOnly;

    public Copilot( ICopilotHost host, Func<DateTime>? clock = null )
    {
        this.host = host;
        now = clock ?? (() => DateTime.UtcNow);
        Load();
    }

    public IReadOnlyList<CopilotNote> Notes
    {
        get
        {
            lock ( gate )
                return notes.Select( n => n.Copy() ).ToList();
        }
    }

    /// <summary>The note being worked on right now, if any.</summary>
    public Guid? Active
    {
        get;
        private set;
    }

    public bool Working => Active.HasValue;
    public string? Phase
    {
        get;
        private set;
    }

    public int PendingCount
    {
        get
        {
            lock ( gate )
                return notes.Count( n => n.Status == NoteStatus.Pending );
        }
    }

    /// <summary>What the Copilot is doing right now, as readable steps (empty when it isn't working).</summary>
    public IReadOnlyList<Step> StepsOf( Guid id )
    {
        lock ( gate )
            return steps.TryGetValue( id, out var list ) ? list.ToList() : new List<Step>();
    }

    readonly Dictionary<Guid, List<Step>> steps = new();
    readonly Dictionary<Guid, TimeSpan> worked = new();

    /// <summary>How long the person waited while this note was being worked on (null until it is).</summary>
    public TimeSpan? WorkedFor( Guid id )
    {
        lock ( gate )
            return worked.TryGetValue( id, out var span ) ? span : null;
    }

    /// <summary>The footage before and after a note's edit (JPEG bytes; null until there is one).</summary>
    public (byte[] Before, byte[] After)? FramesOf( Guid id )
    {
        lock ( gate )
            return frames.TryGetValue( id, out var pair ) ? pair : null;
    }

    readonly Dictionary<Guid, (byte[] Before, byte[] After)> frames = new();

    /// <summary>The note a reply is being written for.</summary>
    public Guid? ReplyingTo
    {
        get;
        set;
    }

    public string? Prefill
    {
        get;
        set;
    }

    public double? Composing
    {
        get;
        set;
    }

    public (IReadOnlyList<(double, double)>, Guid)? Sweep
    {
        get;
        private set;
    }

    public (byte[], Rect)? Lens
    {
        get;
        private set;
    }

    public event Action? Changed;

    void Notify() => Changed?.Invoke();

    /// <summary>Adds a note and starts working on it. `end` marks a range the note is about.</summary>
    public Guid? Add( double time, double? end = null, string text = "",
        IReadOnlyList<string>? attachments = null,
        IReadOnlyList<JsonObject>? preset = null, string? understanding = null )
    {
        var trimmed = text.Trim();
        if ( trimmed.Length == 0 )
            return null;
        var note = new CopilotNote( time, trimmed ) { End = end, Understanding = understanding, CreatedAt = now() };
        if ( preset != null )
            note.Preset = new JsonArray( preset.Select( p => (JsonNode?)p.DeepClone() ).ToArray() ).ToJsonString();
        if ( attachments != null && attachments.Count > 0 )
        {
            // Copied into the project folder so screenshots travel — only the file name is saved.
            var folder = Path.Combine( host.Folder, "copilot" );
            Directory.CreateDirectory( folder );
            foreach ( var path in attachments )
            {
                // The first eight characters of the note's id keep attachments with the same name
                // from different notes from overwriting each other.
                var name = note.Id.ToString( "D" )[..8].ToUpperInvariant() + "-" + Path.GetFileName( path );
                try
                {
                    File.Copy( path, Path.Combine( folder, name ), overwrite: true );
                    note.Attachments.Add( name );
                }
                catch ( IOException ) { }
                catch ( UnauthorizedAccessException ) { }
            }
        }
        lock ( gate )
        {
            notes.Add( note );
            // Notes are kept sorted by time, so ApplyAll and the list both run from the earliest
            // moment to the latest.
            notes.Sort( ( a, b ) => a.Time.CompareTo( b.Time ) );
        }
        Save();
        Notify();
        return note.Id;
    }

    // Top-level, unresolved, timed comments not already brought in as notes.
    public IReadOnlyList<Comment> ImportableComments( IEnumerable<Comment> comments )
    {
        HashSet<Guid> known;
        lock ( gate )
            known = notes.Where( n => n.CommentId.HasValue ).Select( n => n.CommentId!.Value ).ToHashSet();
        return comments
            .Where( c => c.ParentId == null && c.ResolvedAt == null && c.TimeSec != null && !known.Contains( c.Id ) )
            .ToList();
    }

    /// <summary>
    /// Turns the share's comments (minus resolved, minus ones already imported) into notes.
    /// </summary>
    public int ImportComments( IEnumerable<Comment> comments )
    {
        var fresh = ImportableComments( comments );
        if ( fresh.Count == 0 )
            return 0;
        lock ( gate )
        {
            foreach ( var c in fresh )
            {
                var note = new CopilotNote( c.TimeSec!.Value, c.Body ) { CommentId = c.Id, CreatedAt = now() };
                note.Thread.Add( new NoteReply( true, "From " + c.AuthorName + "'s review" ) );
                notes.Add( note );
            }
            notes.Sort( ( a, b ) => a.Time.CompareTo( b.Time ) );
        }
        Save();
        Notify();
        return fresh.Count;
    }

    public void Remove( Guid id )
    {
        lock ( gate )
        {
            notes.RemoveAll( n => n.Id == id );
            queue.Remove( id );
        }
        Save();
        Notify();
    }

    public void Reply( Guid id, string text )
    {
        // Only a fully empty reply is ignored; a reply made only of whitespace is still added to
        // the thread.
        if ( text.Length == 0 )
            return;
        CopilotNote note;
        lock ( gate )
        {
            var index = notes.FindIndex( n => n.Id == id );
            if ( index < 0 )
                return;
            note = notes[ index ];
        }
        note.Thread.Add( new NoteReply( true, text ) );
        // The latest edit under review, with none of its generated layers still in place,
        // is taken back before the note is worked on again.
        var made = (note.Generated ?? new List<Guid>()).ToHashSet();
        // If a layer this note generated is still in the document, the edit stays in place so the
        // follow-up can work on that layer instead of starting from nothing.
        var stillApplied = (host.Document.Overlays ?? new List<OverlayClip>()).Any( o => made.Contains( o.Id ) );
        // Only the newest entry in order is taken back here. Reverting an older edit would undo
        // changes that later notes built on; that case is left to Undo, which walks the later ones
        // back too.
        if ( !stillApplied && note.Status == NoteStatus.Review && order.Count > 0 && order[ ^1 ] == id )
        {
            Revert( id );
            before.Remove( id );
            order.RemoveAt( order.Count - 1 );
        }
        note.Status = NoteStatus.Pending;
        Save();
        Notify();
        Apply( id );
    }

    /// <summary>Runs every waiting note, in time order.</summary>
    public void ApplyAll()
    {
        foreach ( var id in Notes.Where( n => n.Status == NoteStatus.Pending ).Select( n => n.Id ).ToList() )
            Apply( id );
    }

    /// <summary>Queues a note to be worked on: one at a time, in the order queued.</summary>
    public void Apply( Guid id )
    {
        lock ( gate )
        {
            // Queuing the same note twice, or the one already being worked on, does nothing, so
            // repeated clicks can't run a note twice.
            if ( queue.Contains( id ) || Active == id )
                return;
            queue.Add( id );
            // A new drain loop is started only when none is running; an id added while a loop is
            // still draining is picked up by that loop, so two loops never run notes side by side.
            if ( Active == null && drain.IsCompleted )
                drain = DrainAsync();
        }
    }

    /// <summary>Returns once every queued note has been worked on.</summary>
    public async Task WaitIdleAsync()
    {
        while ( true )
        {
            Task current;
            lock ( gate )
            {
                current = drain;
                // Idle means no loop running, an empty queue and no active note. The loop checks
                // again after each drain, because Apply may have queued a note just as the old
                // drain finished.
                if ( current.IsCompleted && queue.Count == 0 && Active == null )
                    break;
            }
            try { await current.ConfigureAwait( false ); }
            catch ( Exception ) { }
            await Task.Delay( 5 ).ConfigureAwait( false );
        }
    }

    /// <summary>Stops the note in progress; anything still on screen is put back as it was.</summary>
    public void Stop()
    {
        lock ( gate )
        {
            queue.Clear();
            // Cancelling the token makes the running note end with OperationCanceledException, and
            // Failed then puts its edit back.
            running?.Cancel();
        }
    }

    public bool IsWorking
    {
        get
        {
            lock ( gate )
                return Active != null || queue.Count > 0;
        }
    }

    async Task DrainAsync()
    {
        while ( true )
        {
            Guid id;
            lock ( gate )
            {
                if ( queue.Count == 0 )
                    break;
                id = queue[ 0 ];
                queue.RemoveAt( 0 );
            }
            // Notes are worked strictly one after another: each RunAsync finishes (including its
            // finally) before the next id is taken off the front of the queue, so Active and
            // running only ever refer to one note.
            await AiFeature.WithValueAsync( "copilot", async () => { await RunAsync( id ); return true; } );
        }
    }

    void Set( Guid id, Action<CopilotNote> change )
    {
        lock ( gate )
        {
            var note = notes.FirstOrDefault( n => n.Id == id );
            if ( note != null ) change( note );
        }
        Notify();
    }

    CopilotNote? Find( Guid id )
    {
        lock ( gate )
            return notes.FirstOrDefault( n => n.Id == id );
    }

    // Percent steps report the percent they're at, so re-reporting a step just updates
    // the number while it keeps standing still.
    static string Stem( string s ) => s.Split( '—' )[ 0 ];

    // Report throttle so a fast-progressing download can't spam the UI thread.
    DateTime lastProgress = DateTime.MinValue;

    void Say( string? text )
    {
        // Without an active note, or when clearing, only Phase is set; nothing is written into any
        // step log.
        if ( text == null || Active is not { } id )
        {
            Phase = text;
            Notify();
            return;
        }
        lock ( gate )
        {
            if ( !steps.TryGetValue( id, out var list ) )
                list = steps[ id ] = new List<Step>();
            // A step that has the same text before the em dash and carries a percent sign replaces
            // the last step instead of adding a new line.
            if ( list.Count > 0 && Stem( list[ ^1 ].Text ) == Stem( text ) && text.Contains( '%' ) )
            {
                // A progress step is rewritten at most every 0.25 s. Updates in between are
                // dropped, even when the percent has changed.
                if ( list[ ^1 ].Text == text || ( now() - lastProgress ).TotalSeconds <= 0.25 )
                    return; // same step, unchanged percent — skip the redundant update
                lastProgress = now();
                list[ ^1 ] = new Step( text, now() );
                Phase = text;
            }
            else if ( list.Count == 0 || list[ ^1 ].Text != text )
            {
                list.Add( new Step( text, now() ) );
                Phase = text;
            }
        }
        Notify();
    }

    // A step that's logged once and stays (not replaced as it progresses).
    void LogStep( string text )
    {
        if ( Active is not { } id )
            return;
        lock ( gate )
        {
            if ( !steps.TryGetValue( id, out var list ) )
                list = steps[ id ] = new List<Step>();
            list.Add( new Step( text, now() ) );
        }
        Notify();
    }

    // Where a note's pictures live while they're being read.
    string AttachmentPath( string name ) => Path.Combine( host.Folder, "copilot", name );

    List<string> AttachmentPaths( CopilotNote note ) =>
        note.Attachments.Select( AttachmentPath ).Where( File.Exists ).ToList();

    async Task RunAsync( Guid id )
    {
        var note = Find( id );
        if ( note == null )
            return;
        var cts = new CancellationTokenSource();
        try
        {
            lock ( gate )
            {
                running = cts;
                Active = id;
            }
            var cancel = cts.Token;
            Set( id, n =>
            {
                n.Status = NoteStatus.Working;
                n.Summary = null;
                n.Stopped = null;
            } );
            lock ( gate )
            {
                steps[ id ] = new List<Step>();
                started[ id ] = now(); // starts the "worked for" clock when the look begins
            }
            try
            {
                if ( host.IsPlaying )
                    host.Pause();
                host.Seek( note.Time );
                if ( host.IsFilm )
                {
                    try { await RunFilmAsync( id, note, cancel ); }
                    catch ( Exception error ) { Failed( id, error ); }
                    return;
                }
                try { await RunNoteAsync( id, note, cancel ); }
                catch ( Exception error ) { Failed( id, error ); }
            }
            finally
            {
                // Always ends on a definite state — even when cancelled, or at a moment that's
                // gone — so nothing is ever left behind as "working".
                lock ( gate )
                {
                    // The worked time runs from when the note's look begins until here, whatever
                    // the outcome, including failure or cancellation.
                    if ( started.TryGetValue( id, out var when ) )
                        worked[ id ] = now() - when;
                    Active = null;
                    running = null;
                    // The lens is cleared under the lock together with Active, so nothing shows a
                    // focus for a note that is no longer running.
                    Lens = null;
                }
                Say( null );
            }
        }
        finally
        {
            cts?.Dispose();
        }
    }

    async Task RunNoteAsync( Guid id, CopilotNote note, CancellationToken cancel )
    {
        Say( $"Looking at {CopilotMoment.Clock( note.Time )}…" );
        var snapshot = await host.GatherAsync( note, AttachmentPaths( note ), cancel );
        // Each line of the moment is reported as it's found, so the person can see what the
        // Copilot is reading off the screen rather than waiting in silence.
        var (moment, _) = CopilotMoment.Window( note, host.Duration );
        var momentText = CopilotMoment.Describe( note, new MomentContext( host.Document, host.Map,
            host.Duration, host.Input, host.HasCamera ), snapshot.ScreenText );
        Say( snapshot.Frames.Raw == null ? "Reading the edit…" : "Reading the screen…" );
        var heard = CopilotMoment.Quote( momentText );
        if ( heard != null )
            Say( $"Listening — “{heard}”" );
        var clicks = momentText.Split( '\n' ).FirstOrDefault( l => l.StartsWith( "CLICKS (", StringComparison.Ordinal ) );
        if ( clicks != null )
        {
            var body = string.Join( ":", clicks.Split( ':' ).Skip( 1 ) );
            LogStep( "Saw clicks — " + ( body.Length > 90 ? body[ ..90 ] : body ) );
        }
        var layerCount = momentText.Split( '\n' ).Count( l => l.StartsWith( "  id ", StringComparison.Ordinal ) );
        if ( layerCount > 0 ) LogStep( $"{layerCount} layer{( layerCount == 1 ? "" : "s" )} on screen here" );
        if ( Pace > TimeSpan.Zero )
            await Task.Delay( Pace, cancel );

        Say( "Working out what you mean…" );
        var earlier = (note.Generated ?? new List<Guid>()).ToHashSet();
        var existing = (host.Document.Overlays ?? new List<OverlayClip>()).Where( o => earlier.Contains( o.Id ) ).ToList();
        string? context = null;
        // Layer context is added only when the note's layers still exist and the last message in
        // the thread is from the person, which is what marks this as a follow-up.
        if ( existing.Count > 0 && note.Thread.Count > 0 && note.Thread[ ^1 ].FromPerson )
        {
            context = $"This note already made layer(s) {string.Join( ", ", existing.Select( o => CopilotSettings.Short( o.Id ) ) )} (see ITEMS). The person's follow-up: “{note.Thread[ ^1 ].Text}”. Work ON what exists: placement/size/timing → editLayer or set (a media layer's \"placement\" can be \"fullscreen\" to fill the whole frame edge to edge); changes to what an animation shows or how it moves → reviseGenerated on that layer. Only generate something new if they ask for something different.";
        }
        // A saved note carries its own instructions: the plan was worked out when it was written.
        var saved = note.PresetActions;
        CopilotPlan plan;
        // A preset is used as it stands only on the first run. After any reply the note is planned
        // again by the model.
        if ( saved != null && note.Thread.Count == 0 )
        {
            plan = new CopilotPlan() { Understanding = note.Understanding ?? note.Text, Summary = note.Text, Actions = saved };
            LogStep( "Director's idea — worked out on your PC, no AI needed" );
        }
        else
        {
            plan = await CopilotBrain.PlanAsync( host.Claude, note, momentText, snapshot.Frames, context, cancel );
        }
        // The next view opens on the detail the note is actually about, like a hand resting
        // on it — and stays on the whole screen when the note isn't about something there.
        if ( plan.Focus is Rect focus && snapshot.Frames.Raw is { } image )
        {
            lock ( gate )
                Lens = (image, focus);
            Notify();
        }
        // The plan is kept with the note (and shown in the log), so it can be revised later.
        Set( id, n => n.Understanding = plan.Understanding );
        var requested = plan.Actions.Select( a => ( (a[ "type" ] as JsonValue)?.TryGetValue<string>( out var tt ) ?? false ? tt : "" )! )
            .Where( t => t.Length > 0 && t != "say" ).ToList();
        if ( requested.Count > 0 )
            LogStep( "Plan — " + string.Join( ", ", requested.Select( Verb ) ) );

        var result = CopilotActions.Apply( plan.Actions, host.Document, host.SourceDuration );
        // A second plan is asked for only when nothing at all came of the first one. A preset is
        // never replanned, because its actions were fixed when the note was written.
        if ( note.PresetActions == null && result.Problems.Count > 0 && result.Touched.Count == 0 && result.Animations.Count == 0 && result.Replies.Count == 0 )
        {
            // The plan didn't work as written (a timing was out of range, a clip wasn't found):
            // one more go with the problems named — which can also be an honest question.
            plan = await CopilotBrain.PlanAsync( host.Claude, note, momentText, snapshot.Frames,
                "These actions couldn't be applied: " + string.Join( "; ", result.Problems ), cancel );
            result = CopilotActions.Apply( plan.Actions, host.Document, host.SourceDuration );
        }
        // Comparing the encoded documents finds plans that changed nothing, for example a pure
        // reply or a question. With no animations to make either, no before snapshot or order
        // entry is recorded, so Undo has nothing to revert for this note.
        if ( Encode( result.Doc ) == Encode( host.Document ) && result.Animations.Count == 0 )
        {
            var reply = result.Replies.FirstOrDefault() ?? plan.Question;
            Set( id, n =>
            {
                n.Status = plan.Question != null ? NoteStatus.Question : NoteStatus.Review;
                n.Understanding = plan.Understanding;
                n.Summary = result.Replies.FirstOrDefault() ?? plan.Question ?? plan.Summary;
                if ( reply != null ) n.Thread.Add( new NoteReply( false, reply ) );
            } );
            if ( plan.Question != null )
                ReplyingTo = id;
            Save();
            return;
        }

        Say( "Editing…" );
        var beforeFrame = snapshot.BeforeFrame( moment );
        // The snapshot and the order entry are recorded before the document is replaced; Revert,
        // Undo and Failed all depend on before holding the state from just ahead of this note's
        // change.
        before[ id ] = CopilotActions.Clone( host.Document );
        order.Add( id );
        host.ReplaceDocument( result.Doc, false );
        // Kept as "ours" for the three-way merge in Revert. It is taken again after generation and
        // after every refinement, so that it always matches what this note last left in the
        // document.
        applied[ id ] = CopilotActions.Clone( host.Document );
        // The layer ids before generation, so the layers that generators add can be told apart and
        // recorded on the note as Generated.
        var overlaysBefore = (host.Document.Overlays ?? new List<OverlayClip>()).Select( o => o.Id ).ToHashSet();
        var (ok, failures) = await GenerateAsync( result.Animations );
        result.Touched.AddRange( ok );
        // Recorded after every generator has had its say, so a later revert takes the
        // animation off without disturbing the edits made earlier to the same document.
        applied[ id ] = CopilotActions.Clone( host.Document );
        var newLayers = (host.Document.Overlays ?? new List<OverlayClip>()).Select( o => o.Id ).Where( i => !overlaysBefore.Contains( i ) ).ToList();
        if ( newLayers.Count > 0 )
            Set( id, n => n.Generated = (n.Generated ?? new List<Guid>()).Concat( newLayers ).ToList() );

        if ( failures.Count == 0 && note.PresetActions == null )
        {
            // The result is looked at, not just reported (saved presets are left as they are).
            // A doubt gets one refinement pass.
            Say( "Checking the result…" );
            var issue = await VerifyAsync( note, plan, result.Touched, cancel );
            if ( issue != null && before.TryGetValue( id, out var original ) )
            {
                Say( "Refining…" );
                // With no animations, the whole edit is reverted and planned again. With
                // animations, the generated layers are kept and only adjusted, since making them
                // again is slow and may give a different result.
                if ( result.Animations.Count == 0 )
                {
                    Revert( id );
                    var retry = await CopilotBrain.PlanAsync( host.Claude, note, momentText, snapshot.Frames,
                        "Your last edit was applied and checked on the frames: " + issue + ". Fix that.", cancel );
                    var second = CopilotActions.Apply( retry.Actions, host.Document, host.SourceDuration );
                    host.ReplaceDocument( second.Doc, true );
                    (ok, failures) = await GenerateAsync( second.Animations );
                    applied[ id ] = CopilotActions.Clone( host.Document );
                    plan = retry;
                    var tried = second.Touched.Concat( ok ).ToList();
                    if ( tried.Count > 0 )
                    {
                        result.Touched.Clear();
                        result.Touched.AddRange( tried );
                    }
                }
                else
                {
                    // An animation is a layer, not an edit to redo: never make it smaller, never
                    // swap it for a prewritten graphic. Only the layers that came out are adjusted.
                    var added = (host.Document.Overlays ?? new List<OverlayClip>()).Where( o => !(original.Overlays ?? new List<OverlayClip>()).Any( x => x.Id == o.Id ) ).ToList();
                    var ids = string.Join( ", ", added.Select( o => CopilotSettings.Short( o.Id ) ) );
                    var gathered = await host.GatherAsync( note, AttachmentPaths( note ), cancel );
                    var env = CopilotMoment.Describe( note, new MomentContext( host.Document, host.Map,
                        host.Duration, host.Input, host.HasCamera ), gathered.ScreenText );
                    var fix = await CopilotBrain.PlanAsync( host.Claude, note, env, gathered.Frames,
                        "Your edit is applied and was checked on the frames: " + issue + ". The generated layer(s) "
                        + ids + " are already made and are the design — KEEP them whole and fix this only by adjusting "
                        + "them (editLayer / set: position, size, scale, timing). Never shorten them, never add template, "
                        + "text or sticker layers to stand in for their content, and don't generate anything new.", cancel );
                    // Only retimings/placement of the layers already made — never a replacement draft.
                    var generated = added.Select( o => o.Id ).ToHashSet();
                    var again = CopilotActions.Apply( fix.Actions.Where( a =>
                    {
                        var type = (a[ "type" ] as JsonValue)?.TryGetValue<string>( out var s ) ?? false ? s : "";
                        // Only editLayer and set actions aimed at layers this note just added get
                        // through; every other kind of action from the fix plan is thrown away.
                        if ( type != "editLayer" && type != "set" ) return false;
                        var key = ( ( a[ "id" ] as JsonValue )?.TryGetValue<string>( out var k2 ) ?? false ? k2 : "" )!.ToLowerInvariant();
                        var target = added.FirstOrDefault( o => CopilotSettings.Matches( o.Id, key ) );
                        if ( target == null || !generated.Contains( target.Id ) ) return false;
                        // An edit that would cut a generated layer below 80% of its length is
                        // dropped. For a 10 s layer, a duration under 8 s is refused.
                        if ( CopilotActions.Num( a, "duration" ) is double d && d < target.Duration * 0.8 ) return false;
                        return true; // tuning what's there is fine (zoom, position, start, end)
                    } ).ToList(), host.Document, host.SourceDuration );
                    host.ReplaceDocument( again.Doc, true );
                    applied[ id ] = CopilotActions.Clone( host.Document );
                    if ( fix.Summary.Length > 0 ) plan.Summary = fix.Summary;
                    result.Touched.AddRange( again.Touched );
                }
            }
        }

        // Nothing was generated and the plan only asked for generated content: the note's work
        // is taken back and the reason is shown on the note.
        if ( failures.Count > 0 && ok.Count == 0 && Generators( plan.Actions ) )
        {
            Revert( id );
            before.Remove( id );
            order.RemoveAll( o => o == id );
            var why = string.Join( " · ", failures );
            Set( id, n =>
            {
                n.Status = NoteStatus.Failed;
                n.Understanding = plan.Understanding;
                // The first letter is upper-cased for display; an empty string is passed through
                // unchanged, because why[0] would throw on it.
                n.Summary = why.Length == 0 ? why : char.ToUpperInvariant( why[ 0 ] ) + why[ 1.. ];
            } );
            Save();
            return;
        }

        Set( id, n =>
        {
            n.Status = NoteStatus.Review;
            n.Understanding = plan.Understanding;
            n.Summary = failures.Count == 0 ? plan.Summary : plan.Summary + " — but " + string.Join( "; ", failures );
            n.Focus = plan.Focus;
            var note0 = result.Replies.FirstOrDefault();
            if ( note0 != null )
                n.Thread.Add( new NoteReply( false, note0 ) );
        } );
        lock ( gate )
            Sweep = (result.Touched.ToList(), Guid.NewGuid());
        Notify();

        // The before and after are both taken at the edit (a JPEG each).
        byte[]? after = null;
        if ( beforeFrame != null )
        {
            // The frame is measured at the start of the touched clip, not the focus, so the before
            // and after are compared at the same point of the edit.
            var mid = ( result.Touched.Count > 0 ) ? Math.Min( host.Duration - 0.05, result.Touched[ 0 ].Start + Math.Min( 1.0, ( result.Touched[ 0 ].End - result.Touched[ 0 ].Start ) * 0.5 ) ) : note.Time;
            after = await host.StyledFrameAsync( mid, 540, cancel );
            if ( after != null )
            {
                lock ( gate )
                    frames[ id ] = (beforeFrame, after);
            }
        }

        // Land on something worth seeing: the start of the first edit, not the note itself.
        if ( result.Touched.Count > 0 )
            host.Seek( Math.Max( 0, result.Touched[ 0 ].Start - 0.4 ) );
        Save();
        Notify();

        // Runs the plan's generators one after another, collecting the range each one made
        // and, in plain words, what failed (someone, not a log, reads this).
        async Task<(List<(double, double)> ranges, List<string> failures)> GenerateAsync( IEnumerable<JsonObject> items )
        {
            var ranges = new List<(double, double)>();
            var failures = new List<string>();
            foreach ( var item in items )
            {
                var type = ( item[ "type" ] as JsonValue )?.TryGetValue<string>( out var t ) ?? false ? t : null;
                var outcome = await AiFeature.WithValueAsync( CopilotBrain.FeatureLabel( type ),
                    () => host.GenerateAsync( item, note, AttachmentPaths( note ), p => Say( p ), cancel ) );
                if ( outcome.Start is { } s && outcome.End is { } e )
                    ranges.Add( (s, e) );
                else
                    failures.Add( outcome.Failure ?? "couldn't make the " + ( type ?? "item" ) );
            }
            return (ranges, failures);
        }
    }

    // Looks at the frames the edit changed, and at the note: does the result answer it?
    // A sentence when something is off, nothing when it holds up or can't be checked.
    async Task<string?> VerifyAsync( CopilotNote note, CopilotPlan plan,
        IReadOnlyList<(double Start, double End)> touched, CancellationToken cancel )
    {
        var moments = touched.Take( 3 )
            .Select( t => Math.Min( host.Duration - 0.05, t.Start + Math.Min( 1.2, ( t.End - t.Start ) * 0.5 ) ) )
            .ToList();
        if ( moments.Count == 0 )
            return null;
        var after = new List<(double Time, byte[] Raw)>();
        foreach ( var moment in moments )
        {
            var raw = await host.StyledFrameAsync( moment, 720, cancel );
            if ( raw != null )
                after.Add( (moment, raw) );
        }
        // When no frame could be rendered, the check is skipped and null is returned, meaning
        // "can't be checked" rather than "something is off".
        return after.Count == 0 ? null : await CopilotBrain.VerifyAsync( host.Claude, note, plan, after, cancel );
    }

    /// <summary>
    /// A note on a film: the film itself is revised around the note's moment, the new cut is
    /// loaded into the player and the player is moved to it. The open project document is not touched.
    /// </summary>
    async Task RunFilmAsync( Guid id, CopilotNote note, CancellationToken cancel )
    {
        var map = host.Map!;
        // The moment, in saved-document time, and the range the note is about.
        var moment = map.ToSource( note.Time );
        var end = map.ToSource( note.End ?? note.Time );
        var request = note.Text;
        // Follow-ups, so a reply that corrects the film corrects the film.
        var followups = note.Thread.Where( r => r.FromPerson ).Select( r => r.Text ).ToList();
        if ( followups.Count > 0 )
            request += "\nFollow-up: " + string.Join( "\nFollow-up: ", followups );
        if ( !host.AllowsFilmRevision )
            throw new ClaudeFailure( "Changing a Launch Film's scenes needs a paid Alletra plan.",
                ClaudeErrorKind.Other );
        Say( $"Looking at {CopilotMoment.Clock( note.Time )} in your film…" );
        await AiFeature.WithValueAsync( "film_revision", async () =>
        {
            await host.ReviseFilmAsync( request,
                (Math.Max( 0, moment - 1.2 ), end + 1.2), moment,
                Say, cancel );
            return true;
        } );
        Say( "Loading the new cut…" );
        await host.ReloadVideoAsync();
        lock ( gate )
            filmChanges.Add( id );
        Set( id, n =>
        {
            n.Status = NoteStatus.Review;
            n.Summary = "Changed the film at " + CopilotMoment.Clock( note.Time );
        } );
        lock ( gate )
            Sweep = (new[] { (Math.Max( 0, note.Time - 1.2 ), (note.End ?? note.Time) + 1.2) }, Guid.NewGuid());
        host.Seek( Math.Max( 0, note.Time - 1.0 ) );
        Save();
        Notify();
    }

    void Failed( Guid id, Exception error )
    {
        // A stopped note puts the screen back as it was before its work.
        var stopped = error is OperationCanceledException;
        // A note is rolled back only when it was stopped and had already recorded a before
        // snapshot. Any other failure leaves whatever was applied in place.
        if ( stopped && before.ContainsKey( id ) )
        {
            Revert( id );
            before.Remove( id );
            order.RemoveAll( o => o == id );
        }
        Set( id, n =>
        {
            n.Status = NoteStatus.Failed;
            n.Stopped = stopped ? true : null;
            n.Summary = stopped ? "Stopped. Nothing was changed." : Friendly( error );
        } );
        Save();
    }

    // A simple, friendly line for errors the person might see (never generic internal jargon / raw exceptions).
    public static string Friendly( Exception error ) => error switch
    {
        ClaudeFailure f when f.Message.Length > 0 => f.Message,
        HttpRequestException => "Couldn't reach Alletra's servers. Check your connection and try again.",
        TimeoutException or TaskCanceledException => "That took too long to answer. Try again.",
        _ => error.Message is { Length: > 0 } m && !m.Contains( "couldn't be completed", StringComparison.OrdinalIgnoreCase )
            ? m : "Something went wrong on the way. Try again."
    };

    public void Accept( Guid id )
    {
        Set( id, n => n.Status = NoteStatus.Accepted );
        // Accepting drops the note's snapshots and its place in order, so it can no longer be
        // undone and doesn't block Reply's revert for the notes after it.
        before.Remove( id );
        applied.Remove( id );
        order.RemoveAll( o => o == id );
        Save();
    }

    public void AcceptAll()
    {
        foreach ( var id in Notes.Where( n => n.Status == NoteStatus.Review ).Select( n => n.Id ).ToList() )
            Accept( id );
    }

    /// <summary>Puts this note's edit — and every note worked on after it — back the way they were.</summary>
    public void Undo( Guid id )
    {
        // A change to the film itself: walk the edits back to this one, newest first, and
        // put the notes up for working on again.
        var at = filmChanges.IndexOf( id );
        if ( at >= 0 )
        {
            // Film changes are undone newest first, one host undo each, down to and including this
            // note's change.
            foreach ( var other in filmChanges.Skip( at ).ToList().AsEnumerable().Reverse() )
            {
                host.UndoFilmChange();
                Set( other, n => { n.Status = NoteStatus.Pending; n.Summary = null; } );
            }
            filmChanges.RemoveRange( at, filmChanges.Count - at );
            host.ReloadVideoAsync(); // the player's file back to the kept one
            Save();
            return;
        }
        // An edit to the open project: this note's change and every one made after it are
        // reverted, newest first, and those notes wait to be worked on again.
        var index = order.IndexOf( id );
        // Nothing is done unless the note has both a snapshot and a place in order. An accepted
        // note has lost both, so it can no longer be undone.
        if ( !before.TryGetValue( id, out var original ) || index < 0 )
            return;
        // Reverting newest first means each Revert merges against a document that no longer
        // contains the later notes' work.
        foreach ( var other in order.Skip( index ).ToList().AsEnumerable().Reverse() )
        {
            Revert( other );
            before.Remove( other );
            Set( other, n => { n.Status = NoteStatus.Pending; n.Summary = null; } );
        }
        order.RemoveRange( index, order.Count - index );
        Save();
    }

    // Puts the open project back the way it was before this note's work, keeping anything the
    // person typed while it was being worked on. Where the merge can't be made, this is the exact
    // snapshot from before.
    void Revert( Guid id )
    {
        if ( !before.TryGetValue( id, out var original ) )
            return;
        var ours = applied.GetValueOrDefault( id );
        applied.Remove( id );
        try
        {
            if ( ours != null )
            {
                // This is a three-way merge, with ours being what this note left, the current
                // document as theirs, and original as the base. Edits the person made after the
                // note ran are kept. A null result or a parse error falls through to restoring the
                // exact snapshot.
                var merged = DocMerge.Merge( Json( ours ), Json( host.Document ), Json( original ) );
                if ( merged != null )
                {
                    host.ReplaceDocument( ProjectBundle.DecodeDocument( merged.ToJsonString() ), true );
                    return;
                }
            }
        }
        catch ( Exception error ) when ( error is System.Text.Json.JsonException or InvalidOperationException ) { }
        host.ReplaceDocument( CopilotActions.Clone( original ), true );
    }

    static JsonNode Json( ProjectDocument doc ) =>
        JsonNode.Parse( ProjectBundle.EncodeDocument( doc ) )!;

    static string Encode( ProjectDocument doc ) => ProjectBundle.EncodeDocument( doc );

    // The plan's action types, in words someone reading the log understands.
    public static string Verb( string type ) => type switch
    {
        "zoom" => "zoom in",
        "removeZoom" => "remove a zoom",
        "outline" => "draw a box",
        "spotlight" => "spotlight",
        "blur" => "blur private details",
        "cut" => "cut",
        "speed" => "change speed",
        "freeze" => "hold a frame",
        "text" => "add a title",
        "style" => "restyle",
        "set" => "adjust settings",
        "camera" => "move the camera",
        "editLayer" => "edit a layer",
        "removeLayer" => "remove a layer",
        "bringToFront" => "bring a layer forward",
        "animation" => "animate",
        "image" => "generate an image",
        "design" => "design a layer",
        "voice" => "record a voice line",
        "sound" => "add a sound",
        "captions" => "fix captions",
        "reviseGenerated" => "revise the animation",
        "screen" => "add a screen",
        _ => type
    };
    public static string Clock( double t ) => CopilotMoment.Clock( t );

    string FilePath => Path.Combine( host.Folder, "copilot.json" );

    void Load()
    {
        var file = FilePath;
        if ( !File.Exists( file ) )
            return;
        string text;
        try
        {
            text = System.IO.File.ReadAllText( file );
        }
        catch ( IOException )
        {
            return;
        }
        var loaded = CopilotNote.Decode( text );
        if ( loaded == null )
        {
            // A file that can't be decoded puts the Copilot into read-only mode, so that it
            // doesn't save over notes it could not read.
            readOnly = true;
            return;
        }
        foreach ( var note in loaded )
        {
            // Anything that stopped midway is put back as waiting; an edit left for review
            // is taken as accepted.
            if ( note.Status == NoteStatus.Working )
                note.Status = NoteStatus.Pending;
            // After a restart the before and applied snapshots are gone, so an edit that was
            // waiting for review can no longer be undone and is treated as accepted.
            if ( note.Status == NoteStatus.Review )
                note.Status = NoteStatus.Accepted;
        }
        lock ( gate )
        {
            notes.Clear();
            notes.AddRange( loaded );
        }
    }

    // True when every action only generates something (or speaks), with no edit of its own.
    internal static bool Generators( IEnumerable<JsonObject> actions ) => actions.All( a => ( ( a[ "type" ] as JsonValue )?.TryGetValue<string>( out var t ) ?? false ? t : "" ) is "freeze" or "design" or "say" or "sound" or "image" or "voice" or "animation" );
}
