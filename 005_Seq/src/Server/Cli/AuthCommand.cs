/*
 * Changes or reports how the instance authenticates users by working directly on its document
 * store from the command line. The constructor registers options and features, and Run reads their
 * parsed values once the command line is handled. Run loads the runtime configuration and the
 * current Configuration document, then sends one shared session to one of three static helpers.
 * Those helpers either reset an account to local username/password login, evict sessions and
 * unlink external accounts, or print the current mode and every username.
 */
using System;
using System.IO;
using System.Linq;
using Seq.Server.Cli.Features;
using Seq.Server.Cli.Platform;
using Seq.Server.Cli.Shared;
using Seq.Server.Config.Overrides;
using Seq.Server.Data.Settings;
using Seq.Server.Data.Users;
using Seq.Server.Features.Settings;
using Seq.Server.Features.Users.Local;
using Seq.Server.Features.Users.Local.Passwords;

namespace Seq.Server.Cli;

[Command("auth", "Change authentication provider")]
class AuthCommand : Command
{
    readonly UsernamePasswordFeature _usernamePassword;
    readonly StoragePathFeature _storagePath;

    bool _clearDomain;
    bool _repair;
    
    public AuthCommand()
    {
        // Setting this flag only selects the basic path; the account name and password it needs
        // come from the username/password feature enabled on the next line.
        Options.Add("basic", "Switch to basic username/password authentication; must be specified in conjunction with name and new credentials for an administrative account", _ => _clearDomain = true);
        _usernamePassword = Enable<UsernamePasswordFeature>();
        
        Options.Add("repair", "When directed by support, use this command to evict active user sessions and reset the links "
            + "between users and external accounts", _ => _repair = true, Platform.FeatureVisibility.Hidden);

        var instanceName = Enable<InstanceNameFeature>();
        // The storage path feature takes the instance name feature, so that feature is enabled
        // first and passed in.
        _storagePath = Enable(new StoragePathFeature(instanceName));
    }   

    protected override int Run(TextWriter cout)
    {
        try
        {
            var config = RuntimeConfigurationLoader.Load(_storagePath.Layout);
            
            using var store = OfflineDocumentStore.CreateDefault(_storagePath.Layout, config);
            using var session = store.BeginSession();
            
            // Every path needs the current configuration document, so a store without it fails
            // here before any change is made.
            if (!session.TryLoad<Configuration>("configuration-current", out var configuration))
                throw new ArgumentException("No configuration data exists in the specified storage location.");

            // When both basic and repair are given, basic takes precedence and repair is ignored.
            if (_clearDomain)
            {
                Basic(cout, store, session, configuration, _usernamePassword.Username, _usernamePassword.Password);
            }
            else if (_repair)
            {
                Repair(cout, session);
            }
            else
            {
                ListUsers(cout, session, configuration);    
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Any exception, including the validation errors thrown by the helpers, ends as this
            // message and exit code -1 instead of propagating.
            cout.WriteLine("Could not change authentication settings: " + ex.Message);
            return -1;
        }
    }

    static void Repair(TextWriter cout, Draritro.DocumentSession session)
    {
        cout.WriteLine("Evicting active user sessions and unlinking external accounts");
        
        // Clearing both external identity fields on each user removes its link to an external
        // account; each changed user is stored back through the same session.
        foreach (var (_, user) in session.Enumerate<User>(null))
        {
            user.AuthProviderUniqueId = null;
            user.AuthProvider = null;
            session.Store(user);
        }
        
        // Removing every AuthSession document evicts all active sessions.
        foreach (var (id, _) in session.Enumerate<AuthSession>(null))
            session.Remove(id);

        cout.WriteLine("Done");
    }

    static void Basic(
        TextWriter cout,
        Draritro.DocumentStore store,
        Draritro.DocumentSession session,
        Configuration configuration,
        string username,
        string password)
    {
        cout.WriteLine("Clearing external authentication providers and setting password for {0}...", username);

        if (string.IsNullOrEmpty(username))
            throw new ArgumentException("A username is required.");
        
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("A password is required.");
        
        // Matching ignores case, so "Admin" finds a user stored as "admin"; if two users match,
        // SingleOrDefault throws and Run reports that message.
        var user = session.Enumerate<User>()
            .Select(kv => kv.Value)
            .SingleOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));

        if (user == null)
            throw new ArgumentException("A user with username " + username + " was not found.");

        // Add returns false when the role is already held, so the message appears only when the
        // account actually gains administrator rights.
        if (user.RoleIds.Add("role-administrator"))
            cout.WriteLine("Added the administrator role");
        
        var auth = new UsernamePasswordLocalUserAuthenticator(new PasswordValidator(new SystemSettings(store)));
        auth.SetPassword(user, password, false);
        
        session.Store(user);

        cout.WriteLine("The password was successfully set");

        // Authentication enabled with a null provider is the state that ListUsers reports as
        // username/password authentication; automatic provisioning and all Azure AD and OpenID
        // Connect settings are blanked alongside it.
        configuration.IsAuthenticationEnabled = true;
        configuration.AuthenticationProvider = null;
        configuration.AutomaticallyProvisionAuthenticatedUsers = false;
        configuration.AutomaticAccessADGroup = null;
        configuration.AzureADClientId = configuration.AzureADTenantId = configuration.AzureADAuthority = null;
        configuration.AzureADClientKey = null;
        configuration.OpenIdConnectClientId = configuration.OpenIdConnectAuthority = null;
        configuration.OpenIdConnectClientSecret = null;
        configuration.OpenIdConnectScopes = null;
    
        session.Store(configuration);
        cout.WriteLine("The external authentication providers have been cleared");
    }

    static void ListUsers(TextWriter cout, Draritro.DocumentSession session, Configuration configuration)
    {
        // The mode comes from two settings: authentication disabled, enabled with no provider,
        // which means local username/password, or enabled with a named external provider.
        if (!configuration.IsAuthenticationEnabled)
        {
            cout.WriteLine("Authentication is not enabled");
        }
        else if (configuration.AuthenticationProvider == null)
        {
            cout.WriteLine("Username/password authentication is enabled");
        }
        else
        {
            cout.WriteLine("Users are authenticated by " + configuration.AuthenticationProvider);
        }
        
        // Users are printed in username order.
        foreach (var user in session.Enumerate<User>().Select(kv => kv.Value).OrderBy(u => u.Username))
        {
            cout.WriteLine(user.Username);
        }
    }
}
