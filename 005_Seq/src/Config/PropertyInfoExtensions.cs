/*
 * Gives a property's user-facing name: the JsonProperty attribute's PropertyName when set,
 * otherwise the property's own name.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace Seq.Config
{
    static class PropertyInfoExtensions
    {
        public static string GetUserFacingName(this PropertyInfo p)
        {
            var attr = p.GetCustomAttribute<JsonPropertyAttribute>();
            return attr?.PropertyName ?? p.Name;
        }
    }
}
