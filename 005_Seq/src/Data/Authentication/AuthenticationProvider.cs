/*
 * Holds an optional name and value for an authentication provider.
 */
namespace Seq.Data.Authentication;

public class AuthenticationProvider
{
    public string? Name { get; set; }
    public string? Value { get; set; }
}
