/*
 * Merges three versions of a JSON tree, a common base and two edited copies, by recursing through
 * objects key by key and through arrays whose elements are objects with unique ids. Equality is
 * structural and compares values by kind. When both sides changed something that cannot be merged,
 * ours wins. Rebase reuses Merge to replay an edit onto a newer document.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletra.Core;

/// <summary>Three-way merge of JSON documents.</summary>
public static class DocMerge
{
    public static JsonNode? Merge(JsonNode? @base, JsonNode? ours, JsonNode? theirs)
    {
        // A side that matches base is unchanged, so the other side's version is taken; if both
        // sides agree, either will do.
        if (Equal(ours, theirs)) return ours;
        if (Equal(@base, ours)) return theirs;
        if (Equal(@base, theirs)) return ours;
        if (ours is JsonObject o && theirs is JsonObject t)
        {
            // A missing or non-object base counts as empty, so every key in either side is treated
            // as added.
            var b = @base as JsonObject ?? new JsonObject();
            var result = new JsonObject();
            foreach (var key in o.Select(p => p.Key).Concat(t.Select(p => p.Key)).Distinct())
            {
                var m = Merge(b[key], o[key], t[key]);
                // A null merge result drops the key, except where ours holds an explicit JSON null
                // and theirs also has the key, which keeps the null.
                if (m != null || o.ContainsKey(key) && o[key] == null && t.ContainsKey(key)) result[key] = m?.DeepClone();
            }
            return result;
        }
        if (ours is JsonArray x && theirs is JsonArray y)
        {
            var xi = Identified(x);
            var yi = Identified(y);
            if (xi != null && yi != null)
            {
                var bi = @base is JsonArray ba ? Identified(ba) : null;
                // A base array without usable ids counts as empty, so every id is treated as new.
                return MergeIdentified(bi ?? [], xi, yi);
            }
        }
        // Scalars, mismatched kinds and arrays without ids that changed on both sides fall back to
        // ours.
        return ours;
    }

    /// <summary>Carry an edit that turned <paramref name="from"/> into <paramref name="doc"/> onto <paramref name="to"/>.</summary>
    public static JsonNode Rebase(JsonNode doc, JsonNode from, JsonNode to) => Merge(from, doc, to) ?? doc;

    public static bool Equal(JsonNode? a, JsonNode? b)
    {
        switch (a)
        {
            case null: return b == null;
            case JsonObject o when b is JsonObject p:
                if (o.Count != p.Count) return false;
                foreach (var (key, v) in o) if (!p.TryGetPropertyValue(key, out var w) || !Equal(v, w)) return false;
                return true;
            case JsonArray x when b is JsonArray y:
                if (x.Count != y.Count) return false;
                for (var i = 0; i < x.Count; i++) if (!Equal(x[i], y[i])) return false;
                return true;
            case JsonValue v when b is JsonValue w:
                return ValueEqual(v, w);
        }
        return false;
    }

    static bool ValueEqual(JsonValue x, JsonValue y)
    {
        // Kinds are tried in the order bool, string, number, so true never equals the string
        // "true"; anything else is compared by its serialized text.
        if (x.TryGetValue<bool>(out var xb)) return y.TryGetValue<bool>(out var yb) && xb == yb;
        if (y.TryGetValue<bool>(out _)) return false;
        if (x.TryGetValue<string>(out var xs)) return y.TryGetValue<string>(out var ys) && xs == ys;
        if (y.TryGetValue<string>(out _)) return false;
        if (x.TryGetValue<double>(out var xd)) return y.TryGetValue<double>(out var yd) && xd == yd;
        return x.ToJsonString() == y.ToJsonString();
    }

    sealed record Item(string Id, JsonObject Value);

    /// <summary>Every element carries an "id" and ids are unique, else null.</summary>
    static List<Item>? Identified(JsonArray array)
    {
        var list = new List<Item>();
        foreach (var e in array)
        {
            // One element that is not an object, or lacks a string or numeric id, disqualifies the
            // whole array.
            if (e is JsonObject o && Key(o["id"]) is { } id) list.Add(new Item(id, o)); else return null;
        }
        return list.Select(i => i.Id).Distinct().Count() == list.Count ? list : null;
    }

    static string? Key(JsonNode? v)
    {
        if (v is not JsonValue j) return null;
        if (j.TryGetValue<string>(out var s)) return s;
        // Numeric ids become invariant-culture text, so 3 and "3" count as the same id.
        if (j.TryGetValue<double>(out var d)) return d.ToString(CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>Ours' order is kept; items only theirs added or changed go in right after their predecessor in theirs.</summary>
    static JsonArray MergeIdentified(List<Item> @base, List<Item> ours, List<Item> theirs)
    {
        var b = @base.ToDictionary(i => i.Id, i => i.Value);
        var t = theirs.ToDictionary(i => i.Id, i => i.Value);
        var o = ours.ToDictionary(i => i.Id, i => i.Value);
        var order = new List<(string Id, JsonNode Value)>();
        foreach (var item in ours)
        {
            if (t.TryGetValue(item.Id, out var theirEdit))
            {
                // Items both sides keep are merged recursively, and a null result drops the item.
                if (Merge(b.GetValueOrDefault(item.Id), item.Value, theirEdit) is { } m) order.Add((item.Id, m));
            }
            else if (!b.TryGetValue(item.Id, out var s) || !Equal(s, item.Value)) order.Add((item.Id, item.Value));
        }
        for (var i = 0; i < theirs.Count; i++)
        {
            var (id, value) = theirs[i];
            // Items only theirs has, other than ones ours deleted unchanged from base, go right
            // after their predecessor in theirs, or first if they lead theirs, or last if the
            // predecessor is gone. For ours [a, c] and theirs [a, n], n lands after a, giving [a,
            // n, c].
            if (o.ContainsKey(id)) continue;
            if (b.TryGetValue(id, out var s) && Equal(s, value)) continue;
            var previous = i > 0 ? theirs[i - 1].Id : null;
            var at = previous == null ? -1 : order.FindIndex(x => x.Id == previous);
            order.Insert(at >= 0 ? at + 1 : (i == 0 ? 0 : order.Count), (id, value));
        }
        var array = new JsonArray();
        foreach (var e in order) array.Add(e.Value.DeepClone());
        return array;
    }
}
