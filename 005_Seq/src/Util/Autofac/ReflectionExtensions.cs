using System.Reflection;

namespace Seq.Util.Autofac;

static class ReflectionExtensions
{
    // TryGetDeclaringProperty returns true if a given parameter's method is a property setter.
    public static bool TryGetDeclaringProperty(this ParameterInfo pi, out PropertyInfo? prop)
    {
        if (pi.Member is MethodInfo { IsSpecialName: true, Name: ['s', 'e', 't', '_', ..] } method
            && method.DeclaringType != null)
        {
            prop = method.DeclaringType.GetTypeInfo().GetDeclaredProperty(method.Name[4..]);
            return true;
        }

        prop = null;
        return false;
    }
}
