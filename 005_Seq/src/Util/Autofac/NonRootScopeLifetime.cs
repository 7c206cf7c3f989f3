/*
 * Picks the sharing scope for a component only when the resolving scope is a direct child of the
 * root; resolving from the root, or from any deeper nesting, throws.
 */
using System;
using Autofac.Core;

namespace Seq.Util.Autofac;

class NonRootScopeLifetime : IComponentLifetime
{
    public ISharingLifetimeScope FindScope(ISharingLifetimeScope mostNestedVisibleScope)
    {
        if (mostNestedVisibleScope.ParentLifetimeScope == null)
            throw new InvalidOperationException("Trying to resolve scoped service from root container.");

        if (mostNestedVisibleScope.ParentLifetimeScope.ParentLifetimeScope != null)
            throw new InvalidOperationException("This might be ambiguous.");

        return mostNestedVisibleScope;
    }
}
