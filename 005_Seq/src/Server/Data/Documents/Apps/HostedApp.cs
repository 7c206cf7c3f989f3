/*
 * Describes an installed app: its name, either an executable or a main reactor type name, the
 * settings it offers, and its package and assemblies. The named constructor requires exactly one
 * of executable and reactor type, and starts with empty assembly and settings lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Seq.Server.Data.Documents.Apps
{
    public class HostedApp : Document
    {
        string _name;

        [Obsolete("Persistence constructor")]
        public HostedApp()
        {
        }

        public HostedApp(string name, string executable, string mainReactorTypeName)
        {
            // Exclusive-or check: both blank or both present throw; for example, an executable
            // given with a null reactor type passes.
            if (string.IsNullOrWhiteSpace(executable) && string.IsNullOrWhiteSpace(mainReactorTypeName) ||
                !string.IsNullOrWhiteSpace(executable) && !string.IsNullOrWhiteSpace(mainReactorTypeName))
                throw new ArgumentException("Either an entry point or main reactor type must be specified.");
            Name = name;
            MainReactorTypeName = mainReactorTypeName;
            Executable = executable;
            Assemblies = new List<AppAssembly>();
            AvailableSettings = new List<AppSetting>();
        }

        /// <summary>
        /// Self-hosting is decided only by Executable being non-null.
        /// </summary>
        public bool IsSelfHosting => Executable != null;

        public string Name
        {
            get { return _name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("An app name is required.");
                _name = value;
            }
        }

        public string Description { get; set; }
        public string Executable { get; set; }
        public string Arguments { get; set; }
        public string MainReactorTypeName { get; set; }
        public List<AppSetting> AvailableSettings { get; set; }
        public bool AllowReprocessing { get; set; }

        public AppPackage Package { get; set; }
        public List<AppAssembly> Assemblies { get; set; }
    }
}
