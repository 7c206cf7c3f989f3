/*
 * Holds one logged transaction and replays it. Apply writes every set before any delete, so a
 * frame that both sets and deletes an id leaves it deleted. A missing transaction, id or value
 * throws JsonFrameException.
 */
using System.Collections.Generic;

namespace Draritro.Storage.Files.Format
{
    /// <summary>
    /// One committed transaction, written to the log as a single line of JSON.
    /// </summary>
    internal class JsonFrame
    {
        public JsonTransaction? Transaction { get; set; }

        public void Apply(Dictionary<string, JsonBlob> documents)
        {
            if (Transaction == null)
            {
                throw new JsonFrameException("The frame holds no transaction.");
            }

            foreach (var set in Transaction.Set)
            {
                if (set.Id == null || set.Value == null)
                {
                    // When this throws, the sets before the failing one in this frame have already
                    // changed the dictionary.
                    throw new JsonFrameException("A set in the frame has no id or no value.");
                }

                // Replaces any earlier document with this id.
                documents[set.Id] = JsonBlob.FromValue(set.Value);
            }

            foreach (var delete in Transaction.Delete)
            {
                if (delete.Id == null)
                {
                    throw new JsonFrameException("A delete in the frame has no id.");
                }

                // Removing an id that is absent does nothing and does not throw.
                documents.Remove(delete.Id);
            }
        }
    }

    internal class JsonTransaction
    {
        public List<JsonTransactionSet> Set { get; set; } = new List<JsonTransactionSet>();

        public List<JsonTransactionDelete> Delete { get; set; } = new List<JsonTransactionDelete>();
    }

    internal class JsonTransactionSet
    {
        public string? Id { get; set; }

        public object? Value { get; set; }
    }

    internal class JsonTransactionDelete
    {
        public string? Id { get; set; }
    }
}
