namespace Seq.Features.Flags;

/// <summary>
/// The members are implicitly numbered, so inserting a member shifts every later value; add new
/// flags only at the end.
/// </summary>
enum FeatureFlag
{
    /// <summary>
    /// No flags enabled.
    /// </summary>
    None,
    
    /// <summary>
    /// Indicates an integration test is running.
    /// </summary>
    IntegrationTest,
    
    /// <summary>
    /// Forces the HTTP stack to use HTTP/2 (used to support HTTP/2-specific tests).
    /// </summary>
    TestKestrelForceHttp2,
    
    /// <summary>
    /// Allows insecure OIDC providers (e.g. HTTP) for testing purposes.
    /// </summary>
    TestOidcAllowInsecureProvider,
    
    /// <summary>
    /// Enables saving OIDC tokens.
    /// </summary>
    OidcSaveTokens,
    
    /// <summary>
    /// Assumes the email returned by the provider is already verified, if the identity token doesn't contain
    /// information on whether the email was verified.
    /// </summary>
    OidcAssumeEmailIsVerified,
    
    /// <summary>
    /// These three flags have no summaries, so their effect is defined only where they are checked.
    /// </summary>
    OidcAvoidUserInfoEndpoint,
    OidcShowPiiInLogs,
    
    TlsServeCertificateChain,
}
