/*
 * Pairs a feed location URI with a set of network credentials.
 */
using System;
using System.Net;

namespace Seq.Server.Features.Installation.NuGet
{
    public class Feed
    {
        public Uri Location;
        public ICredentials Credentials;
    }
}
