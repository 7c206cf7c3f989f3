/*
 * Lets every signal be deleted and returns a deferred cleanup that strips the signal from each
 * user's DefaultSignal preference. Users are only scanned and changed when the caller invokes
 * doIt.
 */
using System;
using Draritro;
using Seq.Server.Data.Events;
using Seq.Server.Data.Signals;
using Seq.Server.Data.Signals.Expressions;
using Seq.Server.Features.Signals;

namespace Seq.Server.Data.Users.Deletions
{
    class UserDefaultSignalDeletedPolicy : IDeletionPolicy<Signal>
    {
        readonly DocumentSession _store;

        public UserDefaultSignalDeletedPolicy(DocumentSession store)
        {
            _store = store;
        }

        public bool CanDelete(Signal document, out string? reason, out Action doIt)
        {
            doIt = () =>
            {
                foreach (var (_, user) in _store.Enumerate<User>())
                {
                    // Missing keys, non-string values and blank strings are skipped without
                    // parsing.
                    if (user.Preferences.TryGetValue("DefaultSignal", out var expressionObj) &&
                        expressionObj is string expressionUri &&
                        !string.IsNullOrWhiteSpace(expressionUri))
                    {
                        // If the signal is part of the default signal for any user, remove it..

                        var expression = SignalExpressionParser.ParseExpression(expressionUri);

                        if (expression.References(document.Id))
                        {
                            var withoutReference = expression.WithoutReference(document.Id);
                            // If WithoutReference returns null, the preference is set to null.
                            user.Preferences["DefaultSignal"] = withoutReference?.ToUriParameterValue();

                            // Only users whose expression referenced the deleted signal are
                            // written back.
                            _store.Update(user);
                        }
                    }
                }
            };
            reason = null;
            return true;
        }
    }
} 
