/*
 * Checks that SCIM user filters become predicates over users and that patch paths split into an
 * attribute, a value filter and a sub-attribute.
 */
using Seq.Data.Users;
using Seq.Features.Scim.Filters;

namespace Seq.Tests.Features;

public class ScimFilterParserTests
{
    [Fact]
    public void AUserNameFilterSelectsTheMatchingUser()
    {
        var filter = ScimFilterParser.ParseUserFilter("urn:ietf:params:scim:schemas:core:2.0:User:userName eq \"Alice\"");

        // The filter "Alice" matches the user "alice", so the userName comparison ignores case.
        // The fully qualified schema URN prefix on the attribute is also accepted.
        Assert.True(filter(new User("alice")));
        Assert.False(filter(new User("bob")));
    }

    [Fact]
    public void APatchPathNamesTheAttributeItsValueFilterAndSubAttribute()
    {
        var path = ScimFilterParser.ParsePatchPath("emails[type eq \"work\" and primary eq true].value");

        Assert.Equal(new ScimPatchPath("emails", "type eq \"work\" and primary eq true", "value"), path);
    }
}
