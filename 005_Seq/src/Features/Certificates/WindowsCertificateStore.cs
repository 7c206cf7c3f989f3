using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Seq.Features.Certificates;

static class WindowsCertificateStore
{
    // Errors raised when a store doesn't exist and can't be opened.
    const int StoreFileNotFound = unchecked((int)0x80070002);
    const int StorePathNotFound = unchecked((int)0x80070003);

    // Default priority order, most-privileged first.
    static readonly StoreLocation[] DefaultLocations =
    [
        StoreLocation.LocalMachine,
        StoreLocation.CurrentUser
    ];

    /// <summary>
    /// Finds the certificate in the "My" ("Personal") store with
    /// <paramref name="thumbprint"/>, checking <see cref="DefaultLocations"/>
    /// in priority order.
    /// </summary>
    /// <remarks>
    /// The first match that has a private key is returned. If no match has a
    /// private key, the first match found is returned instead. Returns null
    /// if no such certificate exists.
    /// </remarks>
    public static X509Certificate2? FindByThumbprint(string thumbprint)
    {
        return FindByThumbprint(thumbprint, DefaultLocations);
    }

    internal static X509Certificate2? FindByThumbprint(string thumbprint, IEnumerable<StoreLocation> locations)
    {
        if (thumbprint is null)
        {
            throw new ArgumentNullException(nameof(thumbprint));
        }
        if (locations is null)
        {
            throw new ArgumentNullException(nameof(locations));
        }

        // The first match found without a private key; returned only if no
        // match with a private key turns up.
        X509Certificate2? publicKeyOnlyMatch = null;

        foreach (var location in locations)
        {
            using var store = TryOpenPersonalStore(location);
            if (store is null)
            {
                continue;
            }

            X509Certificate2Collection certificates = store.Certificates;
            X509Certificate2Collection? matches = null;
            X509Certificate2? preferred;
            try
            {
                matches = certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
            }
            finally
            {
                // Every certificate in the collection is a separate instance owned here, so all
                // but the matches are disposed, even when Find throws.
                foreach (var certificate in certificates)
                {
                    // When Find threw, matches is null and every certificate is disposed.
                    if (matches is null || !matches.Any(m => ReferenceEquals(m, certificate)))
                    {
                        certificate.Dispose();
                    }
                }
            }

            // Find returns a new collection, but its entries are the same instances as in
            // certificates, which is why reference equality is used above.
            preferred = matches.FirstOrDefault(c => c.HasPrivateKey);
            if (preferred is not null)
            {
                // A match with a private key wins over any earlier public-key-only match from a
                // lower-priority location, so that one is released.
                publicKeyOnlyMatch?.Dispose();
            }
            else
            {
                // Only the first public-key-only match across all locations is kept; later ones
                // are disposed below.
                publicKeyOnlyMatch ??= matches.FirstOrDefault();
            }

            // Dispose the matches that aren't being kept.
            foreach (var match in matches)
            {
                if (!ReferenceEquals(match, preferred) && !ReferenceEquals(match, publicKeyOnlyMatch))
                {
                    match.Dispose();
                }
            }

            // Returning here stops the search, so a LocalMachine match with a private key shadows
            // any in CurrentUser.
            if (preferred is not null)
            {
                return preferred;
            }
        }

        // Null when no location had a match or no store could be opened.
        return publicKeyOnlyMatch;
    }

    /// <summary>
    /// Finds a certificate in the "Personal" ("My") store whose subject names
    /// the entity the server is being identified as, picking the newest when
    /// several qualify.
    /// </summary>
    /// <remarks>
    /// <paramref name="subject"/> is matched in either of two forms:
    /// <list type="bullet">
    /// <item>A plain string (containing no <c>=</c>) is matched against the
    /// certificate's <c>SimpleName</c> -- the value of its first
    /// subject-name component -- case-insensitively and exactly. A
    /// certificate whose subject value merely contains the string does not
    /// match.</item>
    /// <item>A distinguished name (containing <c>=</c>) is parsed and
    /// compared component-by-component. The components must be in the same
    /// order; <b>repeated component types (for example, multiple <c>DC</c>
    /// values) are not sorted or normalized before comparison</b>, so the
    /// distinguished name should be supplied in the same order as the
    /// certificate. The reverse order is accepted too.</item>
    /// </list>
    /// Certificates with no private key, or that aren't currently within
    /// their validity window, are skipped.
    ///
    /// Returns null if no such certificate exists in any location searched.
    /// </remarks>
    public static X509Certificate2? FindBySubject(string subject)
    {
        return FindBySubject(subject, DefaultLocations);
    }

    internal static X509Certificate2? FindBySubject(string subject, IEnumerable<StoreLocation> locations)
    {
        if (subject is null)
        {
            throw new ArgumentNullException(nameof(subject));
        }
        if (locations is null)
        {
            throw new ArgumentNullException(nameof(locations));
        }

        // Local time is used because NotBefore and NotAfter are reported in local time.
        DateTime now = DateTime.Now;
        X509Certificate2? newer = null;

        foreach (var location in locations)
        {
            using var store = TryOpenPersonalStore(location);
            if (store is null)
            {
                continue;
            }

            foreach (var certificate in store.Certificates)
            {
                if (MatchesSubject(certificate, subject)
                    && certificate.HasPrivateKey
                    && certificate.NotBefore <= now
                    && now <= certificate.NotAfter)
                {
                    // The incumbent can come from an earlier location; a newer certificate in a
                    // later location still replaces it, unlike the thumbprint search.
                    if (newer is null || IsNewer(certificate, newer))
                    {
                        newer?.Dispose();
                        newer = certificate;
                    }
                    else
                    {
                        certificate.Dispose();
                    }
                }
                else
                {
                    certificate.Dispose();
                }
            }
        }

        return newer;
    }

    internal static bool MatchesSubject(X509Certificate2 certificate, string subject)
    {
        if (certificate is null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }
        if (subject is null)
        {
            throw new ArgumentNullException(nameof(subject));
        }

        // SimpleName is compared first, so a subject containing '=' can still match a certificate
        // whose simple name is that exact string.
        string requestedCommonName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        if (requestedCommonName.Equals(subject, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!TryParseDistinguishedName(subject, out var distinguishedName))
        {
            return false;
        }

        return DistinguishedNamesMatch(certificate.SubjectName, distinguishedName);
    }

    // Shared with IsWellFormedSubject, which only asks whether the subject parses.
    static bool TryParseDistinguishedName(string subject, [NotNullWhen(true)] out X500DistinguishedName? distinguishedName)
    {
        distinguishedName = null;
        // Without '=' the subject is treated only as a plain name, so no parsing is attempted.
        if (!subject.Contains('='))
        {
            return false;
        }

        X500DistinguishedName parsed;
        try
        {
            parsed = new X500DistinguishedName(subject);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }

        // A string can parse yet yield no components; treating that as valid would compare against
        // an empty name.
        if (!parsed.EnumerateRelativeDistinguishedNames().Any())
        {
            return false;
        }

        distinguishedName = parsed;
        return true;
    }

    /// <summary>
    /// Returns false only when <paramref name="subject"/> contains an '='
    /// that is not the start of a valid distinguished name. A subject with
    /// no '=' at all is always accepted, since it's matched as a plain
    /// common name.
    /// </summary>
    public static bool IsWellFormedSubject(string subject)
    {
        if (subject is null)
        {
            throw new ArgumentNullException(nameof(subject));
        }

        // Example: "web01" returns true, and "CN=" or "=x" returns false if it fails to parse or
        // yields no components.
        return !(subject.Contains('=') && !TryParseDistinguishedName(subject, out _));
    }

    static bool DistinguishedNamesMatch(X500DistinguishedName certificateName, X500DistinguishedName configured)
    {
        var certificateRdns = certificateName.EnumerateRelativeDistinguishedNames().ToList();
        var configuredRdns = configured.EnumerateRelativeDistinguishedNames().ToList();

        // Differing component counts can never match in either order.
        if (certificateRdns.Count != configuredRdns.Count)
        {
            return false;
        }

        // Pair each component positionally.
        if (Enumerable.Zip(certificateRdns, configuredRdns).All(pair => RelativeDistinguishedNamesMatch(pair.First, pair.Second)))
        {
            return true;
        }

        // A distinguished name written in the reverse order matches too.
        return Enumerable.Zip(certificateRdns, configuredRdns.AsEnumerable().Reverse())
            .All(pair => RelativeDistinguishedNamesMatch(pair.First, pair.Second));
    }

    // Single-valued components compare attribute type and value, the value
    // case-insensitively; anything else compares the encoded bytes.
    static bool RelativeDistinguishedNamesMatch(X500RelativeDistinguishedName actual, X500RelativeDistinguishedName expected)
    {
        if (!actual.HasMultipleElements && !expected.HasMultipleElements)
        {
            string? actualValue = actual.GetSingleElementValue();
            string? expectedValue = expected.GetSingleElementValue();
            // A null value means the element could not be read as a string, so the raw encoding is
            // compared instead.
            if (actualValue is not null && expectedValue is not null)
            {
                return actual.GetSingleElementType().Value == expected.GetSingleElementType().Value
                    && actualValue.Equals(expectedValue, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Raw comparison is exact, so multi-valued components must match byte for byte, including
        // case.
        return actual.RawData.Span.SequenceEqual(expected.RawData.Span);
    }

    // Prefers the certificate that became valid most recently, breaking ties
    // by thumbprint so that the choice is deterministic.
    internal static bool IsNewer(X509Certificate2 candidate, X509Certificate2 incumbent)
    {
        int comparison = candidate.NotBefore.CompareTo(incumbent.NotBefore);
        // Ordinal comparison of thumbprints gives the same winner regardless of store enumeration
        // order.
        return comparison > 0
            || (comparison == 0 && string.CompareOrdinal(candidate.Thumbprint, incumbent.Thumbprint) > 0);
    }

    /// <summary>
    /// Returns a collection holding <paramref name="certificate"/> followed by
    /// the intermediate certificates of its chain; the certificate itself is
    /// not repeated, and self-issued certificates are left out.
    /// </summary>
    public static X509Certificate2Collection WithIntermediates(X509Certificate2 certificate)
    {
        if (certificate is null)
        {
            throw new ArgumentNullException(nameof(certificate));
        }

        var collection = new X509Certificate2Collection { certificate };
        using var chain = new X509Chain();
        // The chain is built only to collect intermediates, not to validate, so revocation and an
        // untrusted root do not stop it.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
        chain.Build(certificate);

        foreach (var element in chain.ChainElements)
        {
            var elementCertificate = element.Certificate;
            // The leaf is matched by encoded bytes because the chain element is a separate
            // instance; the root is self-issued and is not sent.
            if (elementCertificate.RawData.AsSpan().SequenceEqual(certificate.RawData) || IsSelfIssued(elementCertificate))
            {
                // Elements not added to the collection are owned here and disposed; the added ones
                // pass to the caller with the collection.
                elementCertificate.Dispose();
            }
            else
            {
                collection.Add(elementCertificate);
            }
        }

        return collection;
    }

    internal static bool IsSelfIssued(X509Certificate2 certificate)
    {
        return certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);
    }

    static X509Store? TryOpenPersonalStore(StoreLocation location)
    {
        var store = new X509Store(StoreName.My, location);
        try
        {
            // OpenExistingOnly keeps a missing store from being created; that case comes back as
            // null.
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            return store;
        }
        catch (System.Security.Cryptography.CryptographicException ex)
            when (ex.HResult is StoreFileNotFound or StorePathNotFound)
        {
            store.Dispose();
            return null;
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }
}
