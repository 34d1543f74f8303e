using System;
using System.Globalization;

namespace Alletra.Core;

/// <summary>
/// Formats bytes with DECIMAL (1000-based) units, the way a file manager shows them.
/// Below 10 one decimal is kept; from 10 on the value is rounded to a whole number.
/// Zero (or less) reads "Zero KB".
/// </summary>
public static class ByteFormat
{
    private static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

    public static string Decimal(long bytes)
    {
        if (bytes <= 0) return "Zero KB";
        // Exactly one byte takes the singular; 2 to 999 stay as whole bytes with no unit scaling.
        if (bytes < 1000) return bytes == 1 ? "1 byte" : $"{bytes} bytes";
        double v = bytes;
        int i = 0;
        // Stops at PB, so huge values stay in PB rather than running past the unit table. Example:
        // 1234567 becomes 1.234567 MB.
        while (v >= 1000 && i < Units.Length - 1) { v /= 1000; i++; }
        // 1.234567 prints "1.2"; 9.96 prints "10" through "0.#"; 12.6 rounds to "13".
        var number = v < 10
            ? v.ToString("0.#", CultureInfo.InvariantCulture)   // invariant culture: "." always
            : Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
        return number + " " + Units[i];
    }
}
