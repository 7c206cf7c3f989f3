/*
 * The secret key comes either inline as Base64 or from a named environment variable, which wins
 * whenever a name is given. SecretKeyBytes resolves and decodes it on each read. It is kept out of
 * the JSON so that only the encoded string properties are stored.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Seq.Config;

class SeqStorageConfig
{
    [Description("The Base64-encoded secret key used to protect sensitive fields and backup files.")]
    public string? SecretKey { get; set; }

    [Description("The name of an environment variable that holds the Base64-encoded secret key; if specified, `storage.secretKey` is ignored.")]
    public string? MasterKeyEnvironmentVariableName { get; set; }

    [Description("If `true`, Seq will not stop ingesting events when free disk space runs low.")]
    public bool DisableFreeDiskSpaceChecking { get; set; }

    [Description("How far in the past, in days, a metric sample may be timestamped and still be ingested. The default is 7.")]
    public int? MetricsIngestionWindowDays { get; set; }

    public SeqStorageFlareConfig Flare { get; set; } = new();

    /// <summary>
    /// JsonIgnore keeps the decoded bytes out of the file. The same attribute also hides this
    /// property from KeyValueSettings.
    /// </summary>
    [JsonIgnore]
    public byte[] SecretKeyBytes
    {
        get
        {
            // A whitespace-only variable name counts as unset, so the inline SecretKey is used in
            // that case.
            var encoded = string.IsNullOrWhiteSpace(MasterKeyEnvironmentVariableName)
                ? SecretKey
                : Environment.GetEnvironmentVariable(MasterKeyEnvironmentVariableName);
            if (string.IsNullOrWhiteSpace(encoded))
                throw new InvalidOperationException("No secret key is configured.");
            // Invalid Base64 in either source makes Convert.FromBase64String throw a
            // FormatException.
            return Convert.FromBase64String(encoded);
        }
        // The setter always writes SecretKey. While MasterKeyEnvironmentVariableName is set, the
        // getter ignores that value and keeps reading the environment variable.
        set => SecretKey = Convert.ToBase64String(value);
    }

    public TimeSpan GetMetricsIngestionWindow()
    {
        // An unset value means 7 days, for example TimeSpan.FromDays(7).
        return TimeSpan.FromDays(MetricsIngestionWindowDays ?? 7);
    }
}
