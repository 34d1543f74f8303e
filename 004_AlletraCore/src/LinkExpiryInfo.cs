/*
 * Turns an expiry choice into a menu label and an absolute date, using the enum's numeric value as
 * the day count; Never yields no date.
 */
namespace Alletra.Core;

public static class LinkExpiryInfo
{
    public static string Title(this LinkExpiry e) => e switch
    {
        LinkExpiry.Never => "Never",
        LinkExpiry.Day => "In 1 day",
        LinkExpiry.Week => "In 7 days",
        _ => "In 30 days",
    };

    public static DateTimeOffset? Date(this LinkExpiry e, DateTimeOffset? now = null)
        => e == LinkExpiry.Never ? null : (now ?? DateTimeOffset.UtcNow).AddDays((int)e);
}
