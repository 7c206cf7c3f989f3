/*
 * Base for testers that try a proposed authentication configuration and turn the outcome into a
 * pass/fail result part. RunAsync wraps the subclass's TestAsync in a linked token, which cancels
 * after 30 seconds or when the caller cancels. It then maps the returned quit flag and error
 * message, or any thrown exception, to a result. DescribeFailure turns known exception types into
 * text that can be shown to the user.
 */
using System;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Seq.Api.Model.Settings;
using Seq.Features.Users.OpenIdConnect.ClientAssertions;
using Serilog;
using Serilog.Events;

namespace Seq.Features.Users;

abstract class AuthenticationSettingsTester
{
    protected static readonly ILogger Log = Serilog.Log.ForContext<AuthenticationSettingsTester>();

    static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(30);

    protected abstract Task<(bool quit, string? error)> TestAsync(ProposedAuthenticationSettings settings, CancellationToken cancellationToken);

    public virtual string? Username => null;

    public async Task<AuthenticationSettingsTestResultPart> RunAsync(ProposedAuthenticationSettings settings, CancellationToken cancellationToken)
    { 
        using var timeLimit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeLimit.CancelAfter(TimeLimit);

        bool quit;
        string? error;
        // The catch filter lets an OperationCanceledException escape only when the caller's own
        // token was cancelled. A cancellation from the 30-second limit, or any other exception, is
        // logged and reported as a failed result instead.
        try
        {
            (quit, error) = await TestAsync(settings, timeLimit.Token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // An unexpected exception occurred.
            // We do our best to describe any problems associated with user config that have manifested, in the UI.

            Log.Warning(ex, "Authentication settings test failed with an exception");
            return new AuthenticationSettingsTestResultPart
            {
                Passed = false,
                Error = DescribeFailure(ex, timeLimit.Token),
            };
        }

        // A true quit flag counts as a pass, and any error returned alongside it is ignored.
        if (quit)
        {
            return new AuthenticationSettingsTestResultPart
            {
                Passed = true,
            };
        }

        // A false quit flag with a null error is treated as a broken subclass rather than as a
        // failed test.
        if (error == null)
            throw new InvalidOperationException("Auth tester must describe error when failing.");

        return new AuthenticationSettingsTestResultPart
        {
            Passed = false,
            Error = error,
        };
    }

    static string DescribeFailure(Exception ex, CancellationToken timeLimit)
    {
        // Case order matters. An HttpRequestException wrapping an AuthenticationException is
        // matched before the general HttpRequestException, so the inner message is appended. The
        // time-limit check comes before the bare cancellation case, which covers cancellations the
        // 30-second limit did not cause.
        return ex switch
        {
            ClientAssertionUnavailableException cae => cae.Message,
            HttpRequestException { InnerException: AuthenticationException ae } he => he.Message + " " + ae.Message,
            HttpRequestException he => he.Message,
            OperationCanceledException when timeLimit.IsCancellationRequested => "The test did not complete within the time allowed.",
            OperationCanceledException => "The request timed out.",
            _ => "The test could not be completed because of an unexpected error; the Seq server log has details.",
        };
    }
}
