/*
 * Reports whether the current license is a subscription, along with its id, expiry and user count,
 * and can re-read that state.
 */
using System;

namespace Seq.Features.Licensing;

interface ISubscriptionStatus
{
    bool IsSubscription(out string? subscriptionId, out DateTime validTo, out int? users);
    bool IsComplimentarySingleUser { get; }
    void Refresh();
}
