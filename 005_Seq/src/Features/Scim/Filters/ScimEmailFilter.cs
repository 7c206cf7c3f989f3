/*
 * Matches SCIM email entries against optional type, value and primary criteria, where a null
 * criterion accepts anything, and builds an email that carries the same criteria.
 */
using System;
using Seq.Web.Scim.Model;

#nullable enable

namespace Seq.Features.Scim.Filters;

sealed record ScimEmailFilter(string? Type = null, string? Value = null, bool? Primary = null)
{
    public bool Matches(ScimEmail email)
    {
        // Type and value compare case-insensitively, and a null email Primary counts as false, so
        // a filter with Primary = false matches it.
        return
            (Type == null || Type.Equals(email.Type, StringComparison.OrdinalIgnoreCase)) &&
            (Value == null || Value.Equals(email.Value, StringComparison.OrdinalIgnoreCase)) &&
            (Primary == null || Primary == (email.Primary ?? false));
    }

    public ScimEmail CreateMatching()
    {
        return new ScimEmail
        {
            Type = Type,
            Value = Value,
            Primary = Primary
        };
    }
}
