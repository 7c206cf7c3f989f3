/*
 * Describes one setting an app exposes: its name, label, help text, type and whether it may be
 * left empty. The named constructor rejects a blank name.
 */
using System;

namespace Seq.Server.Data.Documents.Apps
{
    public class AppSetting
    {
        [Obsolete("Persistence constructor")]
        public AppSetting()
        {
        }

        public AppSetting(string name, bool isOptional)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A setting name must be provided.");
            Name = name;
            IsOptional = isOptional;
        }

        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool IsOptional { get; set; }
        public string HelpText { get; set; }
        public AppSettingType Type { get; set; }

        public string MakeDefaultValue()
        {
            // Checkbox settings default to the text False; every other type defaults to an empty
            // string.
            if (Type != AppSettingType.Checkbox)
                return "";

            return "False";
        }
    }
}
