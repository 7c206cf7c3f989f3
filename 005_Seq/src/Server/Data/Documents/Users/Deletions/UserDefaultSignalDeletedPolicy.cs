/*
 * Deletion policy for a signal that finds each user whose default signal preference references it
 * and rewrites that preference without the reference. It always allows deletion. The preference is
 * changed on the enumerated user objects during the check, but Update is called for them only when
 * the returned action runs.
 */
using System;
using System.Collections.Generic;
using Draritro;
using Seq.Server.Data.Documents.Signals;
using Seq.Server.Features.Signals;

namespace Seq.Server.Data.Documents.Users.Deletions
{
    class UserDefaultSignalDeletedPolicy : IDeletionPolicy<Signal>
    {
        readonly IDocumentSession _store;

        public UserDefaultSignalDeletedPolicy(IDocumentSession store)
        {
            _store = store;
        }

        public bool CanDelete(Signal document, out string? reason, out Action? doIt)
        {
            doIt = null;

            var users = new List<User>();
            foreach (var (_, user) in _store.Enumerate<User>())
            {
                // Users without the preference, with a non-string value, or with a blank string
                // are skipped.
                if (!user.Preferences.TryGetValue(User.UserDefaultSignalPreference, out var defaultSignal) ||
                    defaultSignal is not string defaultSignalExpression || string.IsNullOrWhiteSpace(defaultSignalExpression))
                {
                    continue;
                }
                
                var expr = SignalExpressionParser.ParseExpression(defaultSignalExpression);
                if (!expr.References(document.Id))
                    continue;

                var updated = expr.WithoutReference(document.Id);
                // If removing the reference leaves no expression, the preference is set to null
                // rather than removed.
                user.Preferences[User.UserDefaultSignalPreference] = updated?.ToUriParameterValue();
                users.Add(user);
            }

            doIt = () =>
            {
                foreach (var user in users)
                    _store.Update(user);
            };
            reason = null;
            return true;
        }
    }
}
