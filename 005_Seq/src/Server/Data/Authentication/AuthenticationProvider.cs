/*
 * Holds a name and a value for an authentication provider, with no validation.
 */
namespace Seq.Server.Data.Authentication;

public class AuthenticationProvider
{
    public string? Name { get; set; }
    public string? Value { get; set; }
}
