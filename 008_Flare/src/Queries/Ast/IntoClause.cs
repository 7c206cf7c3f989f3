/*
 * Holds an into clause's variable name, which is not null-checked; a null name dumps as "into ".
 */
namespace Flare.Queries.Ast
{
    public class IntoClause
    {
        public string VariableName { get; }

        public IntoClause(string variableName)
        {
            VariableName = variableName;
        }

        public string DumpFormat
            => "into " + VariableName;
    }
}
