/*
 * Holds a description, a flag marking that description as excluded, and strict and non-strict
 * filter strings.
 */
namespace Seq.Api.Model.Shared {
    public class DescriptiveFilterPart {
        public string Description { get; set; }

        public bool DescriptionIsExcluded { get; set; }

        public string Filter { get; set; }

        public string FilterNonStrict { get; set; }
    }
}
