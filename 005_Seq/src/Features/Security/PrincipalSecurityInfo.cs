/*
 * Pairs a principal's permissions with an optional view filter; the permissions must not be null,
 * while a null filter is allowed.
 */
using System;
using Seq.Data.Security;
using Seq.Data.Shared;

namespace Seq.Features.Security;
class PrincipalSecurityInfo
{
    public PrincipalSecurityInfo(PrincipalPermissions permissions, DescriptiveFilter? viewFilter)
    {
        Permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        ViewFilter = viewFilter;
    }

    public PrincipalPermissions Permissions { get; }
    public DescriptiveFilter? ViewFilter { get; }
}
