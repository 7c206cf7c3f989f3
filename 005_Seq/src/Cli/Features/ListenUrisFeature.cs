/*
 * Collects the addresses to listen on from one or more listen options. A bare port number becomes
 * a localhost URL, and any other value is split on commas into several URIs. When nothing is
 * given, the single default address is used.
 */
using System.Collections.Generic;
using System.Linq;
using Seq.Cli.Platform;

namespace Seq.Cli.Features
{
    class ListenUrisFeature : CommandFeature
    {
        const string Default = "http://localhost:5341";

        readonly List<string> _listenUris = new List<string>();

        public string[] ListenUris
        {
            // DefaultIfEmpty supplies the default only when no option added anything, so an
            // explicit address replaces the default rather than joining it.
            get { return _listenUris.DefaultIfEmpty(Default).ToArray(); }
        }

        public bool IsSpecified
        {
            get { return _listenUris.Count != 0; }
        }

        public override void Enable(OptionSet options)
        {
            options.Add("l=|listen=",
                "Set the URL(s) to listen on; the default is '" + Default + "'",
                v =>
                {
                    int port;
                    if (int.TryParse(v, out port))
                    {
                        _listenUris.Add(@"http://localhost:" + port + @"/");
                        return;
                    }

                    foreach (var part in v.Split(','))
                    {
                        var uri = part.Trim();

                        if (!string.IsNullOrEmpty(part))
                        {
                            // A trailing slash is appended so that each stored URI ends in "/".
                            if (!uri.EndsWith(@"/"))
                                uri += @"/";

                            // An invalid address throws from inside the option callback rather
                            // than adding to Errors.
                            if (!System.Uri.IsWellFormedUriString(uri, System.UriKind.Absolute))
                                throw new System.ArgumentException("Listening address '" + uri + "' is not a well-formed URI");

                            _listenUris.Add(uri);
                        }
                    }
                });
        }

        public string Normalize()
        {
            return string.Join(",", ListenUris);
        }
    }
}
