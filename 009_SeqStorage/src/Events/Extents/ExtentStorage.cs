/*
 * Converts between extent date ranges and the on-disk layout, where each extent is a directory
 * named after its start and end dates. Format and DataFilePath build those names, and
 * TryParseExtentRange reads them back. FindExtents walks a folder and keeps each directory whose
 * name parses and that holds the data file. A second parser accepts names split by '#' and shifts
 * the parsed dates before building the range.
 */
namespace Seq.Storage.Events.Extents
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using global::Serilog;

    static class ExtentStorage
    {
        public const string ExtentFileName = "extent.seq";
        public const char RangePartSeparator = '_';

        public static bool TryParseExtentRange(string rangeToken, out ExtentRange extentRange)
        {
            if (rangeToken == null) throw new ArgumentNullException(nameof(rangeToken));
            // Two ten-character yyyy-MM-dd dates and one separator make exactly 21 characters; any
            // other length fails at once.
            if (rangeToken.Length != 21)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }

            var parts = rangeToken.Split(RangePartSeparator);
            // With a total of 21 and a first part of 10, the second part is 10 characters as well.
            if (parts.Length != 2 || parts[0].Length != 10)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }

            DateTime start, end;
            // Parsed with the invariant culture so the machine's locale has no effect; the style
            // flags make each date UTC midnight.
            if (!DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out start) ||
                !DateTime.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out end))
            {
                extentRange = ExtentRange.Empty;
                return false;
            }
            extentRange = ExtentRange.Create(start, end);
            return true;
        }

        public static bool TryParseBrokenExtentRange(string rangeToken, out ExtentRange extentRange)
        {
            if (rangeToken == null) throw new ArgumentNullException(nameof(rangeToken));
            if (rangeToken.Length != 21)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }

            // Same layout as TryParseExtentRange, but split on '#' instead of the underscore.
            var parts = rangeToken.Split('#');
            if (parts.Length != 2 || parts[0].Length != 10)
            {
                extentRange = ExtentRange.Empty;
                return false;
            }

            DateTime start, end;
            if (!DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out start) ||
                !DateTime.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out end))
            {
                extentRange = ExtentRange.Empty;
                return false;
            }
            // Each date is moved forward one day before the range is built, and the result is then
            // stepped back with Previous.
            extentRange = ExtentRange.Create(start.AddDays(1), end.AddDays(1)).Previous();
            return true;
        }
        
        public static string Format(ExtentRange extentRange)
        {
            // The empty range has no folder name, so formatting it throws instead of producing a
            // path.
            if (extentRange == ExtentRange.Empty)
                throw new ArgumentException("Cannot format an empty extent range");

            return extentRange.StartUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + RangePartSeparator + extentRange.EndUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        
        public static string DataFilePath(string extentsPath, ExtentRange range)
        {
            // Gives extentsPath, then the start_end folder, then the fixed data file name.
            return Path.Combine(extentsPath, Format(range), ExtentFileName);
        }

        public static IEnumerable<KeyValuePair<ExtentRange, string>> FindExtents(string extentsPath)
        {
            // An iterator, so the directory scan runs only as the caller enumerates it, as the
            // ExtentMap constructor does.
            var log = Log.ForContext(typeof(ExtentStorage));

            log.Debug("Loading extent files from {ExtentsPath}", extentsPath);
            var dirs = Directory.GetDirectories(extentsPath);
            foreach (var dir in dirs)
            {
                ExtentRange extentRange;
                // The last path component is the folder name that is parsed.
                var token = dir.Split(Path.DirectorySeparatorChar).Last();
                if (!TryParseExtentRange(token, out extentRange))
                {
                    log.Debug("Directory {Directory} is not an extent", dir);
                    continue;
                }
                
                var dataFile = Path.Combine(dir, ExtentFileName);
                // A folder whose name parses but has no data file is skipped and never registered.
                if (!File.Exists(dataFile))
                {
                    log.Debug("Directory {Directory} looks like an extent but contains no data file", dir);
                    continue;
                }

                log.Debug("Found extent {Extent} in {ExtentFile}", extentRange, dataFile);
                yield return new KeyValuePair<ExtentRange, string>(extentRange, dataFile);
            }
        }
    }
}
