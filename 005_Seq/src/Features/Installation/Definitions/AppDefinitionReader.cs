/*
 * Deserializes an app.json document into an AppDefinition and converts it into a hosted app
 * record. Property names are matched in camel case, and enum values are read from camel-case
 * strings, with integer values still accepted. The launch target comes from the platform map. A
 * win-x64 entry supplies an executable and arguments. Otherwise a hosted-dotnet entry supplies a
 * type name and no executable. Failing both, the document's top-level Executable and Arguments are
 * used. Settings are flattened into a list whose names are the dictionary keys.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using SeqApps = Seq.Data.Apps;

namespace Seq.Features.Installation.Definitions;

/// <summary>
/// Reads the <c>app.json</c> format document used for App Store apps.
/// </summary>
static class AppDefinitionReader
{
    static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        Converters = { new StringEnumConverter(new CamelCaseNamingStrategy(), true) }
    });
    const string ThisPlatform = "win-x64";
    const string HostedDotNetPlatform = "hosted-dotnet";

    public static SeqApps.HostedApp Read(TextReader definitionDocument)
    {
        var definitionDocumentJsonReader = new JsonTextReader(definitionDocument);
        // A document whose entire content is JSON null deserializes to null, and it is rejected
        // here rather than producing an app with no values.
        var definition = Serializer.Deserialize<AppDefinition>(definitionDocumentJsonReader)
                         ?? throw new InvalidOperationException("Definition document should not be JSON null.");

        string? executable, arguments, openTelemetryClrType;

        // The win-x64 entry is checked first, so a definition listing both platforms is treated as
        // an executable app and its hosted-dotnet entry is ignored.
        if (definition.Platform != null && definition.Platform.TryGetValue(ThisPlatform, out var platform))
        {
            executable = platform.Executable;
            arguments = platform.Arguments;
            openTelemetryClrType = null;
        }
        else if (definition.Platform != null && definition.Platform.TryGetValue(HostedDotNetPlatform, out var hostedPlatform))
        {
            executable = null;
            arguments = null;
            // Leaving the executable and arguments null tells the hosted app record to run by type
            // name instead of launching a process.
            openTelemetryClrType = hostedPlatform.SeqAppTypeName;
        }
        else
        {
            executable = definition.Executable;
            arguments = definition.Arguments;
            openTelemetryClrType = null;
        }

        // The branches above set at most one of executable and openTelemetryClrType, and either
        // can still be null when the chosen entry leaves it out.
        return new SeqApps.HostedApp(definition.Name, executable, openTelemetryClrType)
        {
            Description = definition.Description,
            AllowReprocessing = definition.AllowReprocessing,
            Arguments = arguments,
            Capabilities = definition.Capabilities ?? new List<string>(),
            // Settings may be absent from the definition document.
            AvailableSettings = definition.Settings?.Select(s =>
                    new SeqApps.AppSetting(s.Key, s.Value.IsOptional)
                    {
                        DisplayName = s.Value.DisplayName,
                        HelpText = s.Value.HelpText,
                        Type = s.Value.InputType,
                        IsInvocationParameter = s.Value.IsInvocationParameter,
                        AllowedValues = s.Value.AllowedValues,
                        Syntax = s.Value.Syntax
                    })
                .ToList() ?? new List<SeqApps.AppSetting>()
        };
    }
}
