/*
 * Deserializes the whole settings tree from JSON into one object per section, each created with
 * defaults. Validate asks each section to check itself. Write serializes with the same settings
 * that Read uses. After DisallowExport, Write refuses to run, so values merged in from elsewhere
 * are never persisted into the file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Seq.Config;

/// <summary>
/// The instance's settings, read from and written to <c>Seq.json</c> in the storage root.
/// </summary>
class SeqConfig
{
    /// <summary>
    /// This flag is not serialized: it is a private field, so a config read back from disk starts
    /// with it false.
    /// </summary>
    bool _exportDisallowed;

    /// <summary>
    /// Camel-case names match the keys in the file, and null properties are omitted when writing.
    /// Replace makes a section or collection from the file replace the default new() instance
    /// rather than being merged into it; for example, Override is taken whole from the JSON.
    /// </summary>
    public static JsonSerializerSettings SerializerSettings { get; } = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace
    };

    public SeqApiConfig Api { get; set; } = new();
    public SeqStorageConfig Storage { get; set; } = new();
    public SeqDiagnosticsConfig Diagnostics { get; set; } = new();
    public SeqFeaturesConfig Features { get; set; } = new();
    public SeqClusterConfig Cluster { get; set; } = new();
    public SeqFirstRunConfig FirstRun { get; set; } = new();
    public SeqMetastoreConfig Metastore { get; set; } = new();
    public SeqAuditConfig Audit { get; set; } = new();
    public SeqCertificatesConfig Certificates { get; set; } = new();
    public SeqServicesConfig Services { get; set; } = new();
    public SeqProcessConfig Process { get; set; } = new();
    public SeqRuntimeConfig Runtime { get; set; } = new();
    public SeqSecretKeyConfig SecretKey { get; set; } = new();
    public SeqEntraConfig Entra { get; set; } = new();
    public SeqAppHostConfig AppHost { get; set; } = new();

    /// <summary>
    /// System setting overrides, by setting name.
    /// </summary>
    public Dictionary<string, object> Override { get; set; } = new();

    /// <summary>
    /// Once values from outside the file (environment, secret store) are applied, the config can't
    /// be written back to the file.
    /// </summary>
    public void DisallowExport()
    {
        _exportDisallowed = true;
    }

    public void Validate()
    {
        // Reflection finds every public property whose value implements IValidateConfig. Null
        // sections and sections without the interface are skipped by OfType.
        foreach (var section in GetType().GetProperties().Select(p => p.GetValue(this)).OfType<IValidateConfig>())
            section.Validate();
    }

    public static SeqConfig Read(string path)
    {
        return ReadFromFile(path);
    }

    public static SeqConfig ReadFromFile(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException($"No configuration file could be found at {path}.", path);

        // A file holding only the JSON literal null deserializes to null, so it falls back to a
        // default SeqConfig.
        return JsonConvert.DeserializeObject<SeqConfig>(File.ReadAllText(path), SerializerSettings) ?? new SeqConfig();
    }

    public static void Write(string path, SeqConfig config)
    {
        // This check runs before any file access, so a refused write leaves the existing file
        // untouched.
        if (config._exportDisallowed)
            throw new InvalidOperationException("The configuration includes values from outside the configuration file, and can't be written back to it.");

        File.WriteAllText(path, JsonConvert.SerializeObject(config, Formatting.Indented, SerializerSettings));
    }
}
