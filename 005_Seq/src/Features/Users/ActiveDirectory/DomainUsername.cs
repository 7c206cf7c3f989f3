using System;

namespace Seq.Features.Users.ActiveDirectory;

static class DomainUsername
{
    public static bool TryParse(string domainUsername, out string? domain, out string? username)
    {
        if (domainUsername == null) throw new ArgumentNullException(nameof(domainUsername));
        // Empty parts are dropped, so CORP\\\\bob parses like CORP\\bob, while A\\B\\C has three
        // parts and fails.
        var parts = domainUsername.Split(['\\'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
        {
            domain = null;
            username = null;
            return false;
        }

        // Each part is trimmed, so " CORP \\ bob " yields CORP and bob.
        domain = parts[0].Trim();
        username = parts[1].Trim();
        return true;
    }

    public static string Format(string domain, string username)
    {
        return domain + '\\' + username;
    }

    public static bool AreEqual(string first, string second)
    {
        if (first == null) throw new ArgumentNullException(nameof(first));
        if (second == null) throw new ArgumentNullException(nameof(second));
        return first.Equals(second, StringComparison.OrdinalIgnoreCase);
    }
}
