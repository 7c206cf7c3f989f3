namespace Seq.Features.Installation.Definitions;

/// <summary>
/// Defines the recognized values of the the <c>Capabilities</c> property
/// in <c>app.json</c> definitions.
/// </summary>
static class AppCapabilities
{
    /// <summary>
    /// Identifies apps that take input and write them into eventstores.
    /// </summary>
    public const string Input = "input";

    /// <summary>
    /// Determine whether the list of capabilities indicates that the app is an input.
    /// </summary>
    /// <param name="capabilities">A list of capabilities.</param>
    /// <returns>True if the list includes <see cref="Input"/>.</returns>
    // ReSharper disable once MemberCanBePrivate.Global
    public static bool IsInput(IEnumerable<string> capabilities)
    {
        // Matching is ordinal and case-sensitive, so "Input" does not count as an input.
        if (capabilities == null) throw new ArgumentNullException(nameof(capabilities));
        return capabilities.Contains(Input);
    }

    /// <summary>
    /// Determine if the app can be invoked with <c>POST /api/apps/&lt;id&gt;/invoke</c>.
    /// </summary>
    /// <param name="capabilities">A list of capabilities.</param>
    /// <returns>True if the app supports custom invocations.</returns>
    public static bool CanInvoke(IEnumerable<string> capabilities)
    {
        // Input apps are the only ones that cannot be invoked.
        return !IsInput(capabilities);
    }
}
