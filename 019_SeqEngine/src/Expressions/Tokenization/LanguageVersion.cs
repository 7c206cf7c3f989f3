namespace Seq.Engine.Expressions.Tokenization;

/// <summary>Represents the language version of a Seq expression.</summary>
public enum LanguageVersion
{
    /// <summary>The latest version of the language.</summary>
    Latest,
    /// <summary>The 2022 version of the language.</summary>
    Seq2022
}
