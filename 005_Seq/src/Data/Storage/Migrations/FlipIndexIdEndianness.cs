/*
 * Reverses the byte order of the IndexId of each signal that has one, every alert and every
 * expression index, and stores each.
 */
using System.Buffers.Binary;
using Flare;
using Seq.Data.Alerting;
using Seq.Data.Signals;
using Seq.Metastore;
using Seq.Metastore.Migration;

namespace Seq.Data.Storage.Migrations;

[Migration(20240409, "Flip index id byte ordering")]
class FlipIndexIdEndianness : IMigration
{
    public void Apply(DocumentSession session)
    {
        foreach (var signal in session.LoadAll<Signal>())
        {
            if (!signal.IndexId.HasValue) continue;
            
            signal.IndexId = ByteFlip(signal.IndexId.Value);
            session.Store(signal);
        }

        foreach (var alert in session.LoadAll<Alert>())
        {
            alert.IndexId = ByteFlip(alert.IndexId);
            session.Store(alert);
        }

        foreach (var index in session.LoadAll<ExpressionIndex>())
        {
            index.IndexId = ByteFlip(index.IndexId);
            session.Store(index);
        }
    }

    /// <summary>
    /// Reverses all 16 bytes of the id's UInt128 form, so the lowest byte becomes the highest.
    /// Flipping twice gives back the original id.
    /// </summary>
    private static Guid ByteFlip(Guid id)
    {
        Key key = id;
        key = new Key(BinaryPrimitives.ReverseEndianness(key.AsUInt128()));

        return key.AsGuid();
    }
}
