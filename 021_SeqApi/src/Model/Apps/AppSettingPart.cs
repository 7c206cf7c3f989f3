/*
 * Describes one app setting with names, help text, type and syntax as free strings, an optional
 * flag, and an allowed-values list that stays null unless assigned.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Apps {
    public class AppSettingPart {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsOptional { get; set; }

        public string HelpText { get; set; }

        public string Type { get; set; }

        public List<AppSettingValuePart> AllowedValues { get; set; }

        public string Syntax { get; set; }
    }
}
