/*
 * Contract for an authentication provider: check a username and password into a User, set
 * passwords and give the default session lifetime.
 */
using System;
using Draritro;
using Seq.Server.Data.Users;

namespace Seq.Server.Features.Users
{
    interface IUserAuthenticator
    {
        TimeSpan DefaultSessionExpiry { get; }
        void SetPassword(User user, string newPassword, bool stageLocalPassword);
        User Authenticate(DocumentSession session, string username, string password, UserAllocator allocator);
        bool ManagesPasswordChanges { get; }
    }
}
