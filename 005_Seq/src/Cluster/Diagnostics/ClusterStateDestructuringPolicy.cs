/*
 * A Serilog destructuring policy that renders cluster states as structures tagged with the
 * concrete state's type name. It declines values that are not a ClusterState. Following, leading,
 * suspended and stopping states add leader or lease details, and any other state yields a
 * structure with no properties.
 */
using System.Diagnostics.CodeAnalysis;
using Seq.Cluster.StateMachine;
using Seq.Cluster.StateMachine.States;
using Serilog.Core;
using Serilog.Events;

namespace Seq.Cluster.Diagnostics;

class ClusterStateDestructuringPolicy : IDestructuringPolicy
{
    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, [NotNullWhen(true)] out LogEventPropertyValue? result)
    {
        if (value is not ClusterState state)
        {
            result = null;
            return false;
        }

        var typeName = state.GetType().Name;
        
        // States with no matching case below keep this empty set, giving a structure that carries
        // only the type name.
        var properties = Enumerable.Empty<LogEventProperty>();

        switch (state)
        {
            case FollowingState followingState:
                // Passing true asks Serilog to destructure the value into structured form rather
                // than convert it to a string.
                properties = [new LogEventProperty("Leader", propertyValueFactory.CreatePropertyValue(followingState.Leader, true))];
                break;

            case LeadingState leadingState:
                properties = [
                    new LogEventProperty("LeaseExpiry", propertyValueFactory.CreatePropertyValue(leadingState.LeaseExpiry, true)),
                    new LogEventProperty("IsNewTerm", new ScalarValue(leadingState.IsNewTerm)),
                ];
                break;

            case SuspendedState suspendedState:
                properties = [new LogEventProperty("LeaseExpiry", propertyValueFactory.CreatePropertyValue(suspendedState.LeaseExpiry, true))];
                break;

            case StoppingState stoppingState:
                properties = [new LogEventProperty("LeaseExpiry", propertyValueFactory.CreatePropertyValue(stoppingState.LeaseExpiry, true))];
                break;
        }
        
        result = new StructureValue(properties, typeName);
        return true;
    }
}
