/*
 * Holds the display details of an alert and derives a title from the condition and measurement
 * window when none is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seq.Data.Signals.Expressions;

namespace Seq.Server.Features.Monitoring
{
    class AlertDescriptiveDetails
    {
        public AlertDescriptiveDetails(
            string condition,
            string title,
            TimeSpan measurementWindow,
            SignalExpression signalExpression,
            string chartTitle,
            string ownerUsername,
            string ownerDisplayName,
            string dashboardTitle)
        {
            Condition = condition;
            Title = Describe(title, condition, measurementWindow);
            SignalExpression = signalExpression;
            ChartTitle = chartTitle;
            OwnerUsername = ownerUsername;
            OwnerDisplayName = ownerDisplayName;
            DashboardTitle = dashboardTitle;
        }

        public string Title { get; }
        public string Condition { get; }
        public SignalExpression SignalExpression { get; }
        public string ChartTitle { get; }
        public string OwnerUsername { get; }
        public string OwnerDisplayName { get; }
        public string DashboardTitle { get; }

        /// <summary>
        /// Condition is required even when a title is supplied, because the null check comes first.
        /// A blank or whitespace title is replaced by the condition and window: condition count
        /// &gt; 5 with a 1-hour-30-minute window gives `count &gt; 5` in 1 hour, 30 minutes.
        /// </summary>
        static string Describe(string title, string condition, TimeSpan measurementWindow)
        {
            if (condition == null)
                throw new ArgumentNullException(nameof(condition));

            if (!String.IsNullOrWhiteSpace(title))
                return title;

            string DescribeMeasurementWindow()
            {
                // Only days, hours and minutes are named. Zero units are dropped and seconds are
                // not shown, so a window of 2 days, 0 hours and 5 minutes reads 2 days, 5 minutes.
                var components = new List<string>
                {
                    DescribeOptional(measurementWindow.Days, "day"),
                    DescribeOptional(measurementWindow.Hours, "hour"),
                    DescribeOptional(measurementWindow.Minutes, "minute")
                };

                return String.Join(", ", components.Where(unit => !String.IsNullOrEmpty(unit)));
            }

            string DescribeOptional(int? value, string unit)
            {
                if (!value.HasValue || value == 0)
                    return "";

                // Plural for every count other than one.
                if (value.Value != 1)
                    return $"{value} {unit}s";

                return $"{value} {unit}";
            }

            return "`" + condition + "` in " + DescribeMeasurementWindow();
        }
    }
}
