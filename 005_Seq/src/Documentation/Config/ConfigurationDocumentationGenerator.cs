/*
 * Writes the Markdown reference for server settings: an intro paragraph, then one section per
 * setting found by inspecting an example SeqConfig, and finally that same config serialized as a
 * sample Seq.json. Each section's heading is the setting key and its body is the property's
 * Description attribute. Enum-typed settings whose enum lives in a Seq namespace also list their
 * values, and every section ends by naming the environment variable that overrides the setting. A
 * missing description on a setting or on such an enum value throws, so generation stops instead of
 * emitting an incomplete page.
 */
using System.ComponentModel;
using System.Reflection;
using Autofac;
using Newtonsoft.Json;
using Seq.Config;
using Seq.Config.Overrides;
using Seq.Config.Settings;
using Seq.Engine.Documentation;

namespace Seq.Documentation.Config;

class ConfigurationDocumentationGenerator() : SingleFileDocumentationGenerator("Seq-Server-Config")
{
    public override void Generate(MarkdownWriter doc)
    {
        doc.Heading(2, "Settings");

        doc.Paragraph(
            () =>
            {
                doc.Text("Settings can be viewed and updated from the command-line using the ");
                doc.Code("seq config");
                doc.Text(
                    " commands. Settings also support overrides in environment variables and the secret store. The matching environment variable name for each setting is shown in the detailed documentation below.");
            });

        // One instance serves both the settings inspection and the final JSON sample, so the
        // example file reflects the same object the sections were built from.
        var exampleConfig = CreateExampleConfig();
        
        // Each tuple gives the setting key and the property it maps to; the middle element is not
        // used here.
        foreach (var (key, _, propertyInfo) in KeyValueSettings.Inspect(exampleConfig))
        {
            doc.Heading(3, () => doc.Code(key));

            var info = propertyInfo.GetCustomAttribute<DescriptionAttribute>()?.Description
                       ?? throw new Exception("Setting `" + key + "` has no description.");

            doc.Paragraph(info);

            // && binds tighter than ||, so this matches a plain enum or a Nullable<T> whose single
            // type argument is an enum; for a property of type SomeEnum? the branch below resolves
            // enumType to SomeEnum.
            if (propertyInfo.PropertyType.IsEnum
                || propertyInfo.PropertyType.IsClosedTypeOf(typeof(Nullable<>))
                   && propertyInfo.PropertyType.GenericTypeArguments.Single().IsEnum)
            {
                Type enumType;
                if (propertyInfo.PropertyType.IsEnum)
                {
                    enumType = propertyInfo.PropertyType;
                }
                else
                {
                    enumType = propertyInfo.PropertyType.GenericTypeArguments.Single();
                }

                // Enums outside namespaces starting with "Seq." get no value list; their section
                // has only the description and the override paragraph.
                if (enumType.Namespace?.StartsWith("Seq.", StringComparison.Ordinal) == true)
                {
                    doc.Paragraph(() =>
                        {
                            doc.Text("Supported values are:");
                        });

                    // For our own enums, we can add additional documentation on what
                    // allowed values mean, since we're responsible for those enums in the first place.
                    doc.Paragraph(
                        () =>
                        {
                            // An enum's public static fields are its named values; sorting by name
                            // makes the list order independent of the underlying numbers.
                            foreach (var option in enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                                .OrderBy(f => f.Name))
                            {
                                var optionDescription = option.GetCustomAttribute<DescriptionAttribute>()?.Description
                                                        ?? throw new Exception($"Enum value `{option.Name}` for `{key}` has no description.");

                                doc.Bullet(() =>
                                    {
                                        doc.Code(option.Name);
                                        doc.Text(" - ");
                                        doc.Text(optionDescription);
                                    });
                            }
                        });
                }
            }

            doc.Paragraph(() =>
                {
                    doc.Text("The value can be overridden using the ");
                    doc.Code(EnvironmentOverrides.ToEnvironmentVariableName(key));
                    doc.Text(" environment variable.");
                });
        }

        doc.Heading(2, () => { doc.Code("Seq.json"); doc.Text(" Example"); });

        // Assigned after the settings loop, so it only shows up in the serialized sample; the 16
        // GUID bytes encode to 24 Base64 characters, giving a different key on every run.
        exampleConfig.Storage.SecretKey = "pmk." + Convert.ToBase64String(Guid.NewGuid().ToByteArray());

        doc.Paragraph(
            () =>
            {
                doc.Text("An example ");
                doc.Code("Seq.json");
                doc.Text(" configuration file is shown below.");
            });

        var json = JsonConvert.SerializeObject(exampleConfig, Formatting.Indented, SeqConfig.SerializerSettings);
        
        doc.CodeBlock(json, "json");
    }

    static SeqConfig CreateExampleConfig()
    {
        var exampleConfig = new SeqConfig();
        
        // These listen URIs and the ingestion port appear as populated arrays in the sample JSON.
        exampleConfig.Api.ListenUris = ["https://seq.example.com", "https://seq.example.com:45341"];
        exampleConfig.Api.PluralIngestionPorts = [45341];
        
        return exampleConfig;
    }
}
