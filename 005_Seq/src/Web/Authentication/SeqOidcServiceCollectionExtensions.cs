/*
 * Registers cookie-based sign-in for OpenID Connect users and audits each completed sign-in. The
 * cookie scheme is the default for authenticating, signing in and challenging. Its cookie is named
 * from the instance name, and its lifetime can be capped by configuration. After sign-in, the
 * principal is looked up in the identity map so the audit entry names the matched user or the
 * system principal. The named OpenID Connect options get post-configuration from the registered
 * handlers.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Seq.Config;
using Seq.Features.Audit;
using Seq.Features.Users.OpenIdConnect;

namespace Seq.Web.Authentication;

internal static class SeqOidcServiceCollectionExtensions
{
    public static void AddSeqOpenIdConnectAuthentication(this IServiceCollection services, string instanceName, SeqApiConfig apiConfig)
    {
        // A minimum of None leaves each cookie's own SameSite setting in place, so the cookie
        // policy never tightens it.
        services.Configure<CookiePolicyOptions>(options => options.MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.None);

        services.AddAuthentication(options =>
        {
            options.DefaultAuthenticateScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            options.DefaultSignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            // Challenges also go to the cookie scheme, so an unauthenticated request is handled by
            // cookie events rather than an immediate redirect to the identity provider.
            options.DefaultChallengeScheme = CookieAuthenticationDefaults.AuthenticationScheme;
        });

        // TryAddEnumerable skips this registration if the same implementation is already
        // registered, so repeated calls add no duplicate post-configurer.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPostConfigureOptions<CookieAuthenticationOptions>, PostConfigureCookieAuthenticationOptions>());
        services
            .AddOptions<CookieAuthenticationOptions>(CookieAuthenticationDefaults.AuthenticationScheme)
            .Configure(o =>
            {
                o.Cookie.Name = SeqOidcAuthenticationScheme.AuthCookieName(instanceName);
                // Lax still sends the cookie on top-level cross-site navigations, such as
                // returning from the identity provider.
                o.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
                o.Events.OnSignedIn = context =>
                {
                    IAuditLog auditLog = context.HttpContext.RequestServices.GetRequiredService<IAuditLog>();
                    // With auditing off, the identity lookup is skipped entirely.
                    if (!auditLog.IsEnabled)
                        return Task.CompletedTask;

                    OpenIdConnectIdentityMap identityMap = context.HttpContext.RequestServices.GetRequiredService<OpenIdConnectIdentityMap>();
                    if (identityMap.TryGetUser(context.Principal, out Seq.Data.Users.User user))
                    {
                        AuditOperation.Advise(
                            auditLog,
                            user,
                            "User",
                            "RemoteSignIn",
                            "Claims principal with identifier {NameIdentifierClaim} successfully completed remote sign-in and mapped to user {Username} with id {UserId}",
                            context.Principal?.FindFirstValue(ClaimTypes.NameIdentifier),
                            user.Username,
                            user.Id);
                    }
                    else
                    {
                        // An unmapped principal is recorded under the system principal, since
                        // there is no user to attribute it to.
                        AuditOperation.Advise(
                            auditLog,
                            new AuditSystemPrincipal(),
                            "User",
                            "RemoteSignIn",
                            "Claims principal with identifier {NameIdentifierClaim} successfully completed remote sign-in but no user record is mapped",
                            context.Principal?.FindFirstValue(ClaimTypes.NameIdentifier));
                    }

                    return Task.CompletedTask;
                };
                // Without a value, the cookie handler's default lifetime applies; a value of 3600
                // gives one hour.
                if (apiConfig.HardSessionExpirySeconds.HasValue)
                    o.ExpireTimeSpan = TimeSpan.FromSeconds(apiConfig.HardSessionExpirySeconds.Value);
            });

        services.AddSingleton<OpenIdConnectPostConfigureOptions>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPostConfigureOptions<OpenIdConnectOptions>, OpenIdConnectPostConfigureOptions>());
        // The post-configure handlers registered above also run against this named options
        // instance.
        services.AddOptions<OpenIdConnectOptions>("Seq OIDC");
    }
}
