/*
 * Builds a PostgREST request path from a table name and an ordered list of key/value parts. Each
 * fluent method appends one part and returns the same instance for chaining, and ToString joins
 * the parts in the order they were added. For example, new Q("items").Select("id, name").Limit(10)
 * gives items?select=id,name&limit=10.
 */
using System.Globalization;
using System.Linq;

namespace Alletra.Core;

/// PostgREST query builder: produces the table path plus filters in the col=op.value form.
/// Keys and values are percent-escaped.
public sealed class Q
{
    readonly List<(string K, string V)> parts;
    public Q(string table) { Table = table; parts = new List<(string, string)>(); }

    public string Table { get; }

    public Q Select(string columns = "*") { parts.Add(("select", columns.Replace(" ", ""))); return this; }
    public Q Eq(string column, object value) { parts.Add((column, "eq." + Format(value))); return this; }
    public Q IsNull(string column) { parts.Add((column, "is.null")); return this; }
    public Q NotNull(string column) { parts.Add((column, "not.is.null")); return this; }
    public Q Order(string column, bool ascending = true) { parts.Add(("order", column + (ascending ? ".asc" : ".desc"))); return this; }
    public Q Limit(int n) { parts.Add(("limit", n.ToString())); return this; }
    public Q In(string column, IEnumerable<object> values) { parts.Add((column, "in.(" + string.Join(",", values.Select(FormatListItem)) + ")")); return this; }
    public Q Or(IEnumerable<string> filters) { parts.Add(("or", "(" + string.Join(",", filters) + ")")); return this; }

    /// <summary>
    /// Turns a value into filter text that does not depend on culture; DateTime and DateTimeOffset
    /// use the round-trip "O" format.
    /// </summary>
    static string Format(object v) => v switch
    {
        Guid g => g.ToString(),
        bool b => b ? "true" : "false",
        DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
        DateTimeOffset o => o.ToString("O", CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// A string containing a comma, dot, colon, parenthesis or quote is wrapped in double quotes,
    /// with backslashes and quotes escaped. This way a value like a,b stays one item inside
    /// in.(...) instead of splitting into two.
    /// </summary>
    static string FormatListItem(object v) =>
        v is string s && s.IndexOfAny([',', '.', ':', '(', ')', '"']) >= 0 ? "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : Format(v);

    public string ToQueryString() =>
        // The raw glue characters , ( ) * stay literal (PostgREST wants commas inside select/or);
        // every value escapes %20 etc.
        string.Join("&", parts.Select(p => Uri.EscapeDataString(p.K) + "=" +
            Uri.EscapeDataString(p.V).Replace("%2C", ",").Replace("%28", "(").Replace("%29", ")").Replace("%2A", "*")));

    /// <summary>
    /// With no parts the path is just the table name, with no trailing question mark.
    /// </summary>
    public override string ToString() => Table + (parts.Count == 0 ? "" : "?" + ToQueryString());
}
