/*
 * Carries a package's id, version, authors, and icon, license and content URLs; the local
 * repository sets only id, version and content URL.
 */
using System;
using System.Collections.Generic;
using Seq.Server.Util;

namespace Seq.Server.Features.Installation.NuGet
{
    public class Package
    {
        public SemVersion Version { get; set; }

        public string Id { get; set; }

        public IEnumerable<string> Authors { get; set; }

        public Uri IconUrl { get; set; }

        public Uri LicenseUrl { get; set; }

        public Uri ContentUrl { get; set; }
    }
}
