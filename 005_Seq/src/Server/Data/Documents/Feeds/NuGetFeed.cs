/*
 * Stored NuGet feed with a required name and location, whose setters reject null but accept empty
 * strings, plus an optional username and a password held as salted ciphertext.
 */
using Seq.Server.Data.Documents.Shared;
using System;

namespace Seq.Server.Data.Documents.Feeds
{
    public class NuGetFeed : Document
    {
        string _name, _location;

        /// <summary>
        /// Leaves both backing fields null, so Name and Location read null until assigned.
        /// </summary>
        [Obsolete("Persistence constructor.")]
        public NuGetFeed()
        {
        }

        public NuGetFeed(string name, string location)
        {
            // Assigning through the properties applies the null checks, so either null argument
            // throws ArgumentNullException.
            Name = name;
            Location = location;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                _name = value;
            }
        }

        public string Location
        {
            get { return _location; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                _location = value;
            }
        }

        public string Username { get; set; }

        public SaltedCiphertext Password { get; set; }
    }
}
