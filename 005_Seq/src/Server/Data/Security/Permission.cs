/*
 * Permission levels with fixed stored numbers; Undefined is the zero default, and the retired
 * Setup value keeps its number 5.
 */
using System;

namespace Seq.Server.Data.Security
{
    public enum Permission
    {
        Undefined = 0,
        Public = 1,
        Ingest = 2,
        Read = 3,
        Write = 4,
        [Obsolete("The `Setup` permission has been replaced by `Project` and `System`.")]
        Setup = 5,
        Project = 6,
        System = 7,
        Organization = 8,
    }
}
