/*
 * Builds the app's shared System.Text.Json settings and the converters they carry. Make assembles
 * camelCase names, skipping of nulls, named float literals, trailing commas and six converters
 * into one options object. Points, sizes and rectangles go to disk as bare number arrays. Enums,
 * GUIDs and dates read back with a fallback value instead of throwing. Options and Compact come
 * from the same Make call and differ only in indentation.
 */
namespace Alletra.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// The one serializer settings the app agrees on, so a file written by any of its programs
/// reads in every other one.
public static class AlletraJson
{
    /// <summary>
    /// Each call builds a fresh options object with its own converter instances, so the two public
    /// fields share no state. Converters in this list are chosen ahead of the built-in handling for
    /// their types.
    /// </summary>
    private static JsonSerializerOptions Make(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = indented,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, // survive a NaN/∞
        AllowTrailingCommas = true,
        Converters = { new LenientEnumConverterFactory(), new PointConverter(), new SizeConverter(), new RectConverter(), new GuidConverter(), new DateConverter() },
    };

    /// Points and sizes are [x, y] and [w, h]; rectangles are [[x, y], [w, h]].
    private sealed class PointConverter : JsonConverter<Point>
    {
        public override Point Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            // A JSON null deserializes to null and becomes an empty array here. Fewer than two
            // numbers give Point.Zero, and extra numbers are ignored: [3] reads as Point.Zero, and
            // [1, 2, 9] reads as (1, 2).
            var values = JsonSerializer.Deserialize<double[]>(ref r, o) ?? [];
            return values.Length >= 2 ? new Point(values[0], values[1]) : Point.Zero;
        }

        public override void Write(Utf8JsonWriter w, Point v, JsonSerializerOptions o)
        {
            w.WriteStartArray();
            w.WriteNumberValue(v.X);
            w.WriteNumberValue(v.Y);
            w.WriteEndArray();
        }
    }

    private sealed class SizeConverter : JsonConverter<Size>
    {
        public override Size Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            var values = JsonSerializer.Deserialize<double[]>(ref r, o) ?? [];
            // Same rule as points, but the fallback is a 0 by 0 size.
            return values.Length >= 2 ? new Size(values[0], values[1]) : new Size(0, 0);
        }

        public override void Write(Utf8JsonWriter w, Size v, JsonSerializerOptions o)
        {
            w.WriteStartArray();
            w.WriteNumberValue(v.Width);
            w.WriteNumberValue(v.Height);
            w.WriteEndArray();
        }
    }

    private sealed class RectConverter : JsonConverter<Rect>
    {
        public override Rect Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            // Both inner arrays need two numbers, or the whole value falls back to Rect.Unit
            // rather than a zero rectangle: [[1, 2], [3]] gives Rect.Unit.
            var values = JsonSerializer.Deserialize<double[][]>(ref r, o) ?? [];
            return values.Length >= 2 && values[0].Length >= 2 && values[1].Length >= 2
                ? new Rect(values[0][0], values[0][1], values[1][0], values[1][1])
                : Rect.Unit;
        }

        public override void Write(Utf8JsonWriter w, Rect v, JsonSerializerOptions o)
        {
            w.WriteStartArray();
            w.WriteStartArray();
            w.WriteNumberValue(v.X);
            w.WriteNumberValue(v.Y);
            w.WriteEndArray();
            w.WriteStartArray();
            w.WriteNumberValue(v.Width);
            w.WriteNumberValue(v.Height);
            w.WriteEndArray();
            w.WriteEndArray();
        }
    }

    /// Enums are written with a lowercase first letter ("camera", "split"). An unknown name or
    /// a value that is not a string reads as the enum's default rather than failing, where the
    /// default serializer would throw.
    private sealed class LenientEnumConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type t) => t.IsEnum;

        public override JsonConverter CreateConverter(Type t, JsonSerializerOptions o) =>
            (JsonConverter)Activator.CreateInstance(typeof(LenientEnumConverter<>).MakeGenericType(t))!;
    }

    private sealed class LenientEnumConverter<T> : JsonConverter<T>
        where T : struct, Enum
    {
        /// <summary>
        /// Built once per enum type from RawValue, so reads accept exactly the written spelling.
        /// The lookup is case-sensitive, so "Camera" misses "camera" and reads as the default.
        /// </summary>
        private static readonly Dictionary<string, T> ByName =
            Enum.GetValues<T>().ToDictionary(v => RawValue(v), v => v);

        public override T Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o)
        {
            // Skip moves the reader past the whole token, including a nested object or array, so
            // the rest of the document stays in step.
            if (r.TokenType != JsonTokenType.String)
            {
                r.Skip();
                return default;
            }
            return ByName.TryGetValue(r.GetString() ?? "", out var value)
                ? value
                : default;
        }

        public override void Write(Utf8JsonWriter w, T v, JsonSerializerOptions o) =>
            w.WriteStringValue(RawValue(v));

        public static string RawValue(T v)
        {
            var n = v.ToString();
            // "DarkGlow" becomes "darkGlow". A combined flags value such as "A, B" becomes "a, B",
            // which matches no single name and so reads back as the default.
            return char.ToLowerInvariant(n[0]) + n.Substring(1);
        }
    }

    /// Project ids are uppercase GUIDs on disk; "any case" covers hand-edited ones.
    private sealed class GuidConverter : JsonConverter<Guid>
    {
        /// <summary>
        /// An unparseable id becomes a new random GUID, so two reads of the same bad file give
        /// different ids. TryParse accepts several GUID layouts.
        /// </summary>
        public override Guid Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
            Guid.TryParse(r.GetString(), out var id) ? id : Guid.NewGuid();

        public override void Write(Utf8JsonWriter w, Guid v, JsonSerializerOptions o) =>
            w.WriteStringValue(v.ToString().ToUpperInvariant());
    }

    /// ISO 8601 UTC; an unreadable value becomes "now" rather than failing the whole file.
    private sealed class DateConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// A string with no zone is taken as UTC, and one with an offset is shifted to UTC, so the
        /// result is always UTC. A failed parse gives the current UTC time.
        /// </summary>
        public override DateTime Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) =>
            DateTime.TryParse(
                r.GetString(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal
                    | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var date)
                ? date
                : DateTime.UtcNow;

        /// <summary>
        /// A value whose Kind is Unspecified is treated as local by ToUniversalTime. The format
        /// drops fractional seconds, so a round trip loses them.
        /// </summary>
        public override void Write(Utf8JsonWriter w, DateTime v, JsonSerializerOptions o) =>
            w.WriteStringValue(v.ToUniversalTime().ToString(
                "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Indented, for files a person may open.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Make(true);

    /// Without indentation, where no human reads it.
    public static readonly JsonSerializerOptions Compact = Make(false);
}
