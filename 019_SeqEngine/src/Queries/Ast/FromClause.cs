/*
 * The from clause: a storage schema plus its lateral joins. DumpFormat prints the lowercased
 * schema enum name, then each join, separated by single spaces.
 */
using System.Linq;

namespace Seq.Engine.Queries.Ast;

public class FromClause
{
    public FromClause(StorageSchema schema, CrossJoinLateral[] joins)
    {
        Joins = joins;
        Schema = schema;
    }

    public string DumpFormat =>
        string.Join(" ", new[] { "from " + Schema.ToString().ToLowerInvariant() }.Concat(Joins.Select(j => j.DumpFormat)));

    public StorageSchema Schema { get; }
    public CrossJoinLateral[] Joins { get; }
}
