/*
 * Describes a feed as an Entity with a name, a location, a username and a new-password string.
 */
namespace Seq.Api.Model.Feeds {
    public class NuGetFeedEntity : Entity {
        public string Name { get; set; }

        public string Location { get; set; }

        public string Username { get; set; }

        public string NewPassword { get; set; }
    }
}
