/*
 * Converts between extent ranges and directory names of the form start_end, where each date uses
 * yyyy-MM-dd in UTC and invariant culture. It also lists the subdirectories of a path whose names
 * parse that way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Serilog;
using static Flare.Util.CodeLocation;

namespace Flare.Storage.Extents
{
    static class ExtentStorage
    {
        public const char RangePartSeparator = '_';

        public static bool TryParseExtentRange(string rangeToken, out ExtentRange extentRange)
        {
            if (rangeToken == null) throw new ArgumentNullException(nameof(rangeToken));
            // The length 21 is two 10-character dates plus one separator, as in
            // yyyy-MM-dd_yyyy-MM-dd.
            if(rangeToken.Length != 21)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }

            var rangeParts = rangeToken.Split(RangePartSeparator);
            // The name must split into exactly two parts with the first one 10 characters long.
            // The total length of 21 then forces the second part to be 10 characters as well.
            if(rangeParts.Length != 2 || rangeParts[0].Length != 10)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }
            if(DateTime.TryParseExact(rangeParts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var from) == false ||
               DateTime.TryParseExact(rangeParts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var to) == false)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }
            extentRange = ExtentRange.Create(from, to);
            return true;
        }

        public static bool TryParseBrokenExtentRange(string rangeToken, out ExtentRange extentRange)
        {
            // format of a broken/corrupt extent range is "from#to" where "to" is the last time that was contained in the extent data.
            if (rangeToken == null) throw new ArgumentNullException(nameof(rangeToken));
            if (rangeToken.Length != 21)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }

            var rangeParts = rangeToken.Split('#');
            if (rangeParts.Length != 2 || rangeParts[0].Length != 10)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }
            if (DateTime.TryParseExact(rangeParts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var from) == false ||
               DateTime.TryParseExact(rangeParts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var to) == false)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }
            // Both dates are moved one day forward before the range is created, and the result is
            // the range that comes just before the created one.
            extentRange = ExtentRange.Create(from.AddDays(1), to.AddDays(1)).Previous();
            return true;
        }

        public static string Format(ExtentRange extentRange)
        {
            // The empty range has no directory name and throws here instead.
            if (extentRange == ExtentRange.Empty) throw new ArgumentException("Cannot format an empty extent range");
            // This is the inverse of TryParseExtentRange: only the date part of each bound is
            // written, and any time of day is dropped.
            return extentRange.StartUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + RangePartSeparator +
                    extentRange.EndUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string ExtentDirectoryPath(string extentsPath, ExtentRange range)
        {
            return Path.Combine(extentsPath, Format(range));
        }

        public static IEnumerable<KeyValuePair<ExtentRange, string>> FindExtentDirectories(string extentsPath)
        {
            var log = Log.ForContext(typeof(ExtentStorage));
            log.Debug("Loading extent files from {ExtentsPath}", extentsPath);
            // Only immediate subdirectories are examined. Because this method is an iterator, the
            // directory listing runs on first enumeration.
            var directories = Directory.GetDirectories(extentsPath);
            foreach(var directory in directories)
            {
                // Only the last path segment, the directory's own name, is parsed.
                if(TryParseExtentRange(directory.Split(Path.DirectorySeparatorChar).Last(), out var extentRange) == false)
                {
                    log.Debug("Directory {Directory} is not an extent", directory);
                    continue;
                }
                yield return new KeyValuePair<ExtentRange, string>(extentRange, directory);
            }
        }
    }
}
