/*
 * Reads an instance-name option, trims it, and checks it against a small allowed character set.
 * Any characters outside letters, digits, spaces, hyphens and underscores are reported as a parse
 * error. Other features read the result through HasValue and InstanceName after the options are
 * parsed.
 */
using System;
using System.Globalization;
using System.Linq;
using Seq.Cli.Platform;

namespace Seq.Cli.Features
{
    class InstanceNameFeature : CommandFeature
    {
        public InstanceNameFeature()
        {
            InstanceName = "";
        }

        public string InstanceName { get; private set; }

        /// <summary>
        /// A name that trims to empty counts as no name, so callers fall back to their defaults.
        /// </summary>
        public bool HasValue { get { return !string.IsNullOrEmpty(InstanceName); } }

        public override void Enable(OptionSet options)
        {
            options.Add("n=|name=", "If multiple Seq instances are in use, the name of the instance",
                v =>
                {
                    // The trimmed value is stored even when it fails the check below.
                    InstanceName = v.Trim();
                    if (InstanceName.Any(IsInvalidNameChar))
                    {
                        // Each bad character is listed once, in first-seen order: "a.b/c." reports
                        // "., /".
                        Errors.Add("The following characters are invalid in instance names: " +
                                   string.Join(", ",
                                       InstanceName.Where(IsInvalidNameChar)
                                           .Select(c => c.ToString(CultureInfo.InvariantCulture))
                                           .Distinct()));
                    }
                });
        }

        static bool IsInvalidNameChar(char c)
        {
            return !char.IsLetterOrDigit(c) && c != ' ' && c != '-' && c != '_';
        }
    }
}
