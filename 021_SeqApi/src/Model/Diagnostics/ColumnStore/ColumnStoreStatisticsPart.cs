/*
 * Wraps a list of column statistics; the list stays null until assigned.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Diagnostics.ColumnStore {
    public class ColumnStoreStatisticsPart {
        public List<ColumnStatisticsPart> Columns { get; set; }
    }
}
