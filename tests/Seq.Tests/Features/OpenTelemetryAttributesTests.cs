/*
 * Checks how CollectAttributes folds OpenTelemetry attributes with dotted keys into nested
 * dictionaries, and which keys stay flat.
 */
using OpenTelemetry.Proto.Common.V1;
using Seq.Features.OpenTelemetry;

namespace Seq.Tests.Features;

public class OpenTelemetryAttributesTests
{
    static KeyValue Attribute(string key, string value) => new() { Key = key, Value = new AnyValue { StringValue = value } };

    [Fact]
    public void DottedAttributeNamesBecomeNestedProperties()
    {
        var properties = OpenTelemetryMappingHelpers.CollectAttributes(
        [
            Attribute("service.name", "checkout"),
            Attribute("service.instance.id", "a1"),
            Attribute("http.route", "/orders"),
            Attribute("http.route.template", "/orders/{id}"),
            Attribute("1st.attempt", "yes")
        ]);

        Assert.NotNull(properties);
        var service = Assert.IsType<Dictionary<string, object?>>(properties["service"]);
        Assert.Equal("checkout", service["name"]);
        Assert.Equal("a1", Assert.IsType<Dictionary<string, object?>>(service["instance"])["id"]);
        var http = Assert.IsType<Dictionary<string, object?>>(properties["http"]);
        Assert.Equal("/orders", http["route"]);
        // http.route already holds a string value, and http.route.template stays a flat top-level
        // key instead of nesting beneath it. 1st.attempt, whose first segment starts with a digit,
        // also stays flat.
        Assert.Equal("/orders/{id}", properties["http.route.template"]);
        Assert.Equal("yes", properties["1st.attempt"]);
    }
}
