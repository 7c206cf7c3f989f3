using System;
using System.Threading;
using System.Threading.Tasks;

namespace Seq.Features.Users.ActiveDirectory;

class ActiveDirectoryAuthenticationSettingsTester : AuthenticationSettingsTester
{
    /// <summary>
    /// Used for every failed log-on, whatever the cause, so the message never reveals whether the
    /// username or the password was wrong.
    /// </summary>
    const string AuthenticationFailure = "Unknown username or invalid password.";

    static readonly TimeSpan SignInDelay = TimeSpan.FromSeconds(1);
    
    readonly string _username;
    readonly string _password;

    public ActiveDirectoryAuthenticationSettingsTester(string username, string password)
    {
        _username = username;
        _password = password;
    }

    public override string Username => _username;

    protected override async Task<(bool, string?)> TestAsync(ProposedAuthenticationSettings settings, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_username) || !DomainUsername.TryParse(_username.Trim(), out var domain, out var user))
            return (false, "A username in DOMAIN\\user format is required.");

        if (string.IsNullOrEmpty(_password))
            return (false, "A password is required.");

        // Every well-formed attempt waits here before the log-on. A cancelled token makes the
        // delay throw, and no log-on is attempted.
        await Task.Delay(SignInDelay, cancellationToken);

        if (!ActiveDirectoryLocalUserAuthenticator.TryLogOn(domain, user, _password, out var sid))
            return (false, AuthenticationFailure);

        Log.Information("Signed in as {Username} ({UserSid})", DomainUsername.Format(domain, user), sid);
        return (true, null);
    }
}
