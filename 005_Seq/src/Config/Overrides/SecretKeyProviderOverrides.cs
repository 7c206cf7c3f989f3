/*
 * When a secret key provider command is configured, runs it and stores its trimmed standard output
 * as config.Storage.SecretKey; with no provider the config is left unchanged.
 */
using System.Text;
using Seq.Engine.Internal.OS;
using Serilog;

namespace Seq.Config.Overrides;

static class SecretKeyProviderOverrides
{
    public static void Apply(SeqConfig config)
    {
        if (config == null) throw new ArgumentNullException(nameof(config));

        SeqSecretKeyConfig secretKeyConfig = config.SecretKey;

        if (secretKeyConfig.Provider == null)
            return;

        config.DisallowExport();

        Log.ForContext(typeof(SecretKeyProviderOverrides))
            .Information("Invoking provider for secret key retrieval");

        var output = new StringBuilder();
        // Every output line is collected; a nonzero exit code throws before the output is used.
        var statusCode = CaptiveProcess.Run(secretKeyConfig.Provider, secretKeyConfig.ProviderArgs, line => output.AppendLine(line));
        if (statusCode != 0)
            throw new InvalidOperationException(
                $"Secret key provider {secretKeyConfig.Provider} exited with code {statusCode} when invoked " +
                $"with args: {secretKeyConfig.ProviderArgs ?? "<none>"}.");

        // Trim removes the newline AppendLine adds, so output of only whitespace counts as empty
        // and throws.
        var secretKey = output.ToString().Trim();
        if (secretKey == "")
            throw new InvalidOperationException(
                $"The secret key provider {secretKeyConfig.Provider} did not write a secret key to `STDOUT` when invoked " +
                $"with args: {secretKeyConfig.ProviderArgs ?? "<none>"}.");

        config.Storage.SecretKey = secretKey;
    }
}
