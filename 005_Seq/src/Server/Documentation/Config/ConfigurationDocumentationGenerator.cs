/*
 * Writes a Markdown reference for the server's configuration settings to a file in the given
 * folder, with the Seq version in its name. It builds an example SeqConfig and walks each setting
 * found by KeyValueSettings.Inspect. For each setting it writes a heading, the setting's
 * description and the matching environment variable name. It ends with the same example serialized
 * as indented JSON in a fenced block.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Seq.Server.Config;
using Seq.Server.Config.Overrides;
using Seq.Server.Config.Settings;

namespace Seq.Server.Documentation.Config;

class ConfigurationDocumentationGenerator : IDocumentationGenerator
{
    public void Generate(string outputPath)
    {
        if (outputPath == null) throw new ArgumentNullException(nameof(outputPath));

        // For example, an output path of "docs" and a version of 2024.1 gives
        // "docs/Seq-Server-Config-2024.1.md"; File.Create replaces any existing file of that name.
        var docsPath = Path.Combine(outputPath, $"Seq-Server-Config-{Program.Version}.md");
        
        using (var stream = File.Create(docsPath))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            writer.Heading(1, "Seq Server Configuration");

            writer.Paragraph(w =>
            {
                w.Bold("Seq version:");
                w.Text(Program.Version);
            });
            
            writer.Paragraph(w =>
            {
                w.Bold("Generated:");
                w.Text(DateTime.UtcNow.ToString("o"));
            });
            
            writer.Heading(2, "Configuration Settings");

            writer.Paragraph(w =>
            {
                w.Text("Settings can be viewed and updated from the command-line using the ");
                w.Code("seq config");
                w.Text(" commands. Settings also support overrides in environment variables and the secret store. The matching environment variable name for each setting is shown in the detailed documentation below.");
            });
            
            var configuration = CreateExampleConfig();
            // The same example object is inspected here and serialized at the end, so the listed
            // settings and the JSON come from one instance.
            var settings = KeyValueSettings.Inspect(configuration);
            
            foreach (var (key, _, settingInfo) in settings)
            {
                writer.Heading(3, w => w.Code(key));
                
                var description = settingInfo.GetCustomAttribute<DescriptionAttribute>()?.Description;
                // A setting without a DescriptionAttribute stops generation with an exception,
                // leaving whatever was already written in the file.
                if (description == null)
                    throw new Exception($"Setting `{key}` has no description.");
                
                writer.Paragraph(description);
                
                writer.Paragraph(w =>
                {
                    w.Text("The value can be overridden using the ");
                    w.Code(EnvironmentOverrides.ToEnvironmentVariableName(key));
                    w.Text(" environment variable.");
                });
            }
            
            writer.Heading(2, w => { w.Code("Seq.json"); w.Text(" Example"); });
            
            // The secret key is set only after the settings loop and right before serialization,
            // so only the JSON example shows it; each run generates a new random value.
            configuration.Storage.SecretKey = "pmk." + Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            writer.Paragraph(w =>
            {
                w.Text("An example ");
                w.Code("Seq.json");
                w.Text(" configuration file is shown below.");
            });
            
            var config = JsonConvert.SerializeObject(configuration, Formatting.Indented, SeqConfig.SerializerSettings);
            writer.CodeBlock(config, "json");
        }
    }

    /// <summary>
    /// Sets two listen URIs and an ingestion port so the example JSON shows filled-in API values
    /// alongside the defaults from SeqConfig's constructor.
    /// </summary>
    static SeqConfig CreateExampleConfig()
    {
        var cfg = new SeqConfig();
        cfg.Api.ListenUris = new[] { "https://seq.example.com", "https://seq.example.com:45341" };
        cfg.Api.SingularIngestionPort = 45341;
        
        return cfg;
    }
}
