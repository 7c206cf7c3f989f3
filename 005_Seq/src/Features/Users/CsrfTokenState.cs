namespace Seq.Features.Users;

/// <summary>
/// Missing is the default value of this enum.
/// </summary>
public enum CsrfTokenState
{
    /// <summary>
    /// The CSRF token was not present in the request.
    /// </summary>
    Missing,

    /// <summary>
    /// The CSRF token was present and was either not required (when side effects are not possible) or was
    /// validated.
    /// </summary>
    Presented,
    
    /// <summary>
    /// The CSRF token was not required as authentication is via API key.
    /// </summary>
    Unnecessary
}
