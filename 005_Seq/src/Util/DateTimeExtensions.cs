/*
 * Formats a DateTime as text with seven fractional-second digits and a literal Z, without
 * converting it, so callers must pass UTC.
 */
namespace Seq.Util;

static class DateTimeExtensions
{
    public static string ToApiString(this DateTime utcDateTime)
    {
        return utcDateTime.ToString(@"yyyy-MM-ddTHH\:mm\:ss.fffffffZ");
    }
}
