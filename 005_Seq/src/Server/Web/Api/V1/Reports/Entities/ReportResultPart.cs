/*
 * Carries a report result as a list of column names plus row records.
 */
using System;
using System.Collections.Generic;

namespace Seq.Server.Web.Api.V1.Reports.Entities
{
    [Obsolete("Use Signals")]
    public class ReportResultPart
    {
        public List<string> Columns { get; set; } 
        public List<ReportRowPart> Rows { get; set; } 
    }
}
