/*
 * Describes an app as an Entity with a name, a description and two flags, an AvailableSettings
 * list created empty, and a Package part that starts null.
 */
using System.Collections.Generic;

namespace Seq.Api.Model.Apps {
    public class AppEntity : Entity {
        public string Name { get; set; }

        public string Description { get; set; }

        public bool AllowReprocessing { get; set; }

        public bool IsInput { get; set; }

        public List<AppSettingPart> AvailableSettings { get; set; } = new List<AppSettingPart>();

        public AppPackagePart Package { get; set; }
    }
}
