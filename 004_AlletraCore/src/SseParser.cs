using System.Text;

namespace Alletra.Core;

/// <summary>One event off the wire: the <c>event:</c> name and the <c>data:</c> it carries.</summary>
public sealed record SseEvent(string Event, string Data);

/// <summary>A byte-level SSE framer. UTF-8 decoding is stateful so a multibyte character cut across two tcp reads comes out whole; lines may end in <c>\r</c>, <c>\n</c> or <c>\r\n</c>.</summary>
public sealed class SseParser
{
    private readonly Decoder decoder = new UTF8Encoding(false).GetDecoder();
    private readonly StringBuilder line = new();
    private readonly StringBuilder data = new();
    private string eventName = "";
    private bool hasData, atStart = true, sawCarriageReturn;

    /// <summary>Append one chunk of bytes, get back the events it completes.</summary>
    public List<SseEvent> Feed(ReadOnlySpan<byte> bytes)
    {
        // Passing false keeps an incomplete trailing byte sequence inside the decoder until the
        // next chunk completes it.
        char[] chars = new char[decoder.GetCharCount(bytes, false)];
        int n = decoder.GetChars(bytes, chars, false);
        return Feed(new string(chars, 0, n));
    }

    /// <summary>Append decoded text, get back the events it completes.</summary>
    public List<SseEvent> Feed(string text)
    {
        var events = new List<SseEvent>();
        foreach (char c in text)
        {
            // Only the very first character of the whole stream is checked for a byte order mark.
            if (atStart) { atStart = false; if (c == '\uFEFF') continue; }
            // Swallows the LF of a CRLF pair; the flag persists across calls, so a pair split
            // between chunks still yields one line end.
            if (sawCarriageReturn) { sawCarriageReturn = false; if (c == '\n') continue; }
            if (c == '\r') { sawCarriageReturn = true; Line(events); }
            else if (c == '\n') Line(events);
            else line.Append(c);
        }
        return events;
    }

    private void Line(List<SseEvent> events)
    {
        string l = line.ToString();
        line.Clear();
        if (l.Length == 0)
        {
            // A blank line dispatches only if some data line was seen; otherwise the event name is
            // discarded.
            if (hasData) events.Add(new SseEvent(eventName, data.ToString()));
            data.Clear(); eventName = ""; hasData = false;
        }
        else if (l[0] != ':')
        {
            int colon = l.IndexOf(':');
            string field = colon < 0 ? l : l[..colon];
            // A line with no colon names a field with an empty value.
            string value = colon < 0 ? "" : l[(colon + 1)..];
            // Exactly one leading space is removed; further spaces stay in the value.
            if (value.StartsWith(' ')) value = value[1..];
            switch (field)
            {
                case "event": eventName = value; break;
                case "data":
                    // Multiple data lines in one event are joined with a newline, with none
                    // trailing.
                    if (hasData) data.Append('\n');
                    data.Append(value);
                    hasData = true;
                    break;
            }
        }
    }
}
