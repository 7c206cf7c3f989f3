using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Seq.Api.Model {
    /// <summary>
    /// A URI template such as "api/events/{id}{?render}". Expressions are expanded as in RFC 6570:
    /// {name} gives the escaped value, {/name} a path segment, {?a,b} and {&amp;a} query parameters.
    /// Variables without a value are left out. The link is written to JSON as its template.
    /// </summary>
    [JsonConverter(typeof(LinkConverter))]
    public class Link {
        /// <summary>
        /// Group 1 captures an optional '/', '?' or '&amp;' operator and group 2 the
        /// comma-separated names; any other leading character, such as '#', is taken as part of the
        /// name.
        /// </summary>
        static readonly Regex Expression = new Regex(@"\{([/?&]?)([^}]*)\}");

        public Link(string template) {
            Template = template ?? throw new ArgumentNullException(nameof(template));
        }

        public string Template { get; }

        /// <summary>
        /// With no values, every expression expands to nothing, so "api/events/{id}{?render}" gives
        /// "api/events/".
        /// </summary>
        public string GetUri() {
            return GetUri(new Dictionary<string, object>());
        }

        public string GetUri(IDictionary<string, object> parameters) {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            // Lookups ignore case, so {Id} finds the key "id"; two keys that differ only by case
            // make this copy throw ArgumentException.
            var values = new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase);
            return Expression.Replace(Template, m => {
                var op = m.Groups[1].Value;
                var result = new StringBuilder();
                foreach (var name in m.Groups[2].Value.Split(',').Select(n => n.Trim())) {
                    // A missing or null value is skipped and leaves no separator behind.
                    if (!values.TryGetValue(name, out var value) || value == null)
                        continue;
                    // The invariant culture keeps 1.5 as "1.5" on any machine; escaping turns "a
                    // b" into "a%20b" and "/" into "%2F".
                    var escaped = Uri.EscapeDataString(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
                    switch (op) {
                        // {/a,b} with a=x and b=y gives "/x/y".
                        case "/":
                            result.Append('/').Append(escaped);
                            break;
                        case "?":
                        case "&":
                            // Only the first value present takes the operator: {?render,count}
                            // with render=true and count=10 gives "?render=True&count=10", and
                            // with only count it gives "?count=10". The name itself is not
                            // escaped.
                            result.Append(result.Length == 0 ? op : "&").Append(name).Append('=').Append(escaped);
                            break;
                        default:
                            // {a,b} with a=x and b=y gives "x,y".
                            if (result.Length != 0) result.Append(',');
                            result.Append(escaped);
                            break;
                    }
                }
                return result.ToString();
            });
        }

        /// <summary>
        /// Returns the unexpanded template, not a URI.
        /// </summary>
        public override string ToString() {
            return Template;
        }

        class LinkConverter : JsonConverter<Link> {
            public override void WriteJson(JsonWriter writer, Link value, JsonSerializer serializer) {
                writer.WriteValue(value.Template);
            }

            public override Link ReadJson(JsonReader reader, Type objectType, Link existingValue, bool hasExistingValue, JsonSerializer serializer) {
                // Expects a string or a null token; the string becomes the template unchanged.
                return reader.TokenType == JsonToken.Null ? null : new Link((string)reader.Value);
            }
        }
    }
}
