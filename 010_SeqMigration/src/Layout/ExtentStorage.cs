/*
 * Converts between extent ranges and directory names of the form yyyy-MM-dd_yyyy-MM-dd under an
 * extents root. FindExtentDirectories lazily lists the root's subdirectories, parses the last path
 * segment of each, and skips any that don't parse. ExtentMap uses both directions: parsing when it
 * loads, formatting when it creates a new extent.
 */
using System.Globalization;
using Seq.Migration.Engines;
using Serilog;

namespace Seq.Migration.Layout;

static class ExtentStorage
{
    const char RangePartSeparator = '_';

    static bool TryParseExtentRange(string rangeToken, out ExtentRange extentRange)
    {
        if (rangeToken == null)
            throw new ArgumentNullException(nameof(rangeToken));

        // A quick length check that must be exactly 21 characters, ahead of splitting.
        if (rangeToken.Length != "yyyy-MM-dd_yyyy-MM-dd".Length)
        {
            extentRange = ExtentRange.Empty;
            return false;
        }

        var parts = rangeToken.Split(RangePartSeparator);
        // A 21-character name whose underscore sits anywhere other than position 10 yields parts
        // of other lengths and fails here.
        if (parts.Length != 2 || parts[0].Length != "yyyy-MM-dd".Length)
        {
            extentRange = ExtentRange.Empty;
            return false;
        }

        // Both dates are read as UTC midnight, with invariant culture, so the parse does not
        // depend on the local time zone.
        if (!DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var start) ||
            !DateTime.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var end))
        {
            extentRange = ExtentRange.Empty;
            return false;
        }

        extentRange = ExtentRange.Create(start, end);
        return true;
    }

    static string Format(ExtentRange extentRange)
    {
        if (extentRange == ExtentRange.Empty)
            throw new ArgumentException("Cannot format an empty extent range");
        
        return extentRange.StartUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + RangePartSeparator + extentRange.EndUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static string ExtentDirectoryPath(string extentsPath, ExtentRange range) =>
        Path.Combine(extentsPath, Format(range));

    public static IEnumerable<KeyValuePair<ExtentRange, string>> FindExtentDirectories(string extentsPath)
    {
        var log = Log.ForContext(typeof(ExtentStorage));
        
        // Because the method is an iterator, this log line and the directory listing run only when
        // enumeration starts.
        log.Information("Loading extent files from {ExtentsPath}", extentsPath);

        var extentPaths = Directory.GetDirectories(extentsPath);

        foreach (var p in extentPaths)
        {
            // Only the last segment, the directory's own name, is parsed.
            if (!TryParseExtentRange(p.Split(Path.DirectorySeparatorChar).Last(), out var extentRange))
            {
                log.Information("Directory {Directory} is not an extent", p);
                continue;
            }

            yield return new KeyValuePair<ExtentRange, string>(extentRange, p);
        }
    }
}
