namespace Seq.Engine.Queries.Ast;

/// <summary>
/// Represents a query snippet like
/// into name
/// </summary>
public class IntoClause
{
    /// <summary>
    /// The variable name is stored as given and is not checked.
    /// </summary>
    public IntoClause(string variableName)
    {
        VariableName = variableName;
    }

    public string DumpFormat => "into " + VariableName;

    public string VariableName { get; }
}
