using System;

namespace Flare.Events.Indexes
{
    /// <summary>
    /// Describes a single index over the ingested event set.
    /// </summary>
    public class IndexDefinition
    {
        /// <summary>
        /// A human-readable description of what is being indexed.
        /// </summary>
        public string Description { get; }
        
        /// <summary>
        /// The identity of the index.
        /// </summary>
        public Guid Id { get; }
        
        /// <summary>
        /// Gets the predicate by which events are indexed.
        /// </summary>
        public string Predicate { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IndexDefinition"/> class.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="id"/> is empty.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="description"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="ArgumentNullException"><paramref name="predicate"/> is <see langword="null"/>.</exception>
        public IndexDefinition(string description, Guid id, string predicate)
        {
            // An empty id is rejected here because the id identifies the index.
            if (id == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(id));
            }

            Description = description ?? throw new ArgumentNullException(nameof(description));
            Id = id;
            Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }
    }
}
