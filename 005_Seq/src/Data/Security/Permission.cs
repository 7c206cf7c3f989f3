/*
 * Permission levels. Setup is obsolete but keeps its slot, so later values keep their numbers.
 */
using System;

namespace Seq.Data.Security;

public enum Permission
{
    Undefined,
    Public,
    Ingest,
    Read,
    Write,

    [Obsolete("The `Setup` permission has been replaced by `Project`, `Organization`, and `System`.")]
    Setup,

    Project,
    System,
    Organization
}
