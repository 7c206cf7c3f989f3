/*
 * Sets up cookie authentication paired with a named OpenID Connect scheme. The cookie scheme is
 * the default for authenticating, signing in and challenging. Its options get a per-instance
 * cookie name, Lax SameSite, an optional hard expiry and a signed-in hook that writes an audit
 * entry. The OpenID Connect options are registered empty under their scheme name and are filled in
 * by a post-configure class when resolved.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Seq.Config;
using Seq.Server.Features.Audit;
using Seq.Server.Features.Users.OpenIdConnect;

namespace Seq.Server.Web.Authentication;

static class SeqOidcServiceCollectionExtensions
{
    public static void AddSeqOpenIdConnectAuthentication(this IServiceCollection services, string instanceName, SeqApiConfig apiConfig)
    {
        services.Configure<CookiePolicyOptions>(options =>
        {
            // With a minimum of None the cookie policy does not raise any cookie's SameSite value,
            // so each cookie keeps what its own options set, such as Lax for the auth cookie
            // below.
            options.MinimumSameSitePolicy = Microsoft.AspNetCore.Http.SameSiteMode.None;
        });

        services
            .AddAuthentication(options =>
            {
                // Pointing all three defaults at the cookie scheme means unauthenticated requests
                // are challenged by the cookie handler, not directly by the OpenID Connect scheme.
                options.DefaultAuthenticateScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                options.DefaultSignInScheme = CookieAuthenticationDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = CookieAuthenticationDefaults.AuthenticationScheme;
            });

        // TryAddEnumerable skips this registration if the same implementation is already present,
        // so the framework's cookie post-configuration is not added twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPostConfigureOptions<CookieAuthenticationOptions>, PostConfigureCookieAuthenticationOptions>());
        services.AddOptions<CookieAuthenticationOptions>(CookieAuthenticationDefaults.AuthenticationScheme)
            .Configure(o =>
            {
                o.Cookie.Name = SeqOidcAuthenticationScheme.AuthCookieName(instanceName);
                o.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
                // Returns early when auditing is disabled, skipping the identity map lookup. A
                // principal that maps to a user is audited as that user; otherwise the entry is
                // attributed to the system principal. The doubled braces in the interpolated
                // strings become single-brace placeholders, filled by the trailing arguments.
                o.Events.OnSignedIn = context =>
                {
                    var auditLog = context.HttpContext.RequestServices.GetRequiredService<IAuditLog>();
                    if (!auditLog.IsEnabled)
                        return Task.CompletedTask;

                    var map = context.HttpContext.RequestServices.GetRequiredService<OpenIdConnectIdentityMap>();
                    if (map.TryGetUser(context.Principal, out var user))
                    {
                        auditLog.Advise(user, "User", "RemoteSignIn", $"Claims principal with identifier {{NameIdentifierClaim}} successfully completed remote sign-in and mapped to user {{Username}} with id {{UserId}}", context.Principal?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier), user.Username, user.Id);
                    }
                    else
                    {
                        auditLog.Advise(new AuditSystemPrincipal(), "User", "RemoteSignIn", $"Claims principal with identifier {{NameIdentifierClaim}} successfully completed remote sign-in but no user record is mapped", context.Principal?.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier));
                    }

                    return Task.CompletedTask;
                };

                // Without a configured value the handler's default lifetime stands; for example,
                // 3600 gives cookies a one-hour lifetime.
                if (apiConfig.HardSessionExpirySeconds != null)
                    o.ExpireTimeSpan = TimeSpan.FromSeconds(apiConfig.HardSessionExpirySeconds.Value);
            });
        
        // Registered under its concrete type and also as a post-configurer, so it can be resolved
        // either way.
        services.Add(ServiceDescriptor.Singleton<OpenIdConnectPostConfigureOptions, OpenIdConnectPostConfigureOptions>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPostConfigureOptions<OpenIdConnectOptions>, OpenIdConnectPostConfigureOptions>());
        services.AddOptions<OpenIdConnectOptions>(SeqOidcAuthenticationScheme.Name);
    }
}
