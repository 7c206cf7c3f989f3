/*
 * Stores a package feed document with a required name and location and optional credentials, with
 * the password kept as SaltedCiphertext. The Name and Location setters reject null but, unlike the
 * title setters elsewhere, accept empty or whitespace strings.
 */
using Newtonsoft.Json;
using Seq.Data.Shared;
using Seq.Metastore.Documents;

namespace Seq.Data.Feeds
{
    public class NuGetFeed : Document
    {
        string? _name;
        string? _location;

        [Obsolete("Persistence constructor.")]
        public NuGetFeed()
        {
        }

        public NuGetFeed(string name, string location)
        {
            Name = name;
            Location = location;
        }

        public string Name
        {
            get => _name!;
            set => _name = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string Location
        {
            get => _location!;
            set => _location = value ?? throw new ArgumentNullException(nameof(value));
        }

        public string? Username { get; set; }

        public SaltedCiphertext? Password { get; set; }
    }
}
