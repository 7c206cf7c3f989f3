using Serilog.Data;
using Seq.Engine.Expressions.Analysis.Collections;
using Seq.Engine.Expressions.Analysis.Constraints;
using Seq.Engine.Expressions.Analysis.Examples;
using Seq.Engine.Expressions.Analysis.Model;
using Seq.Engine.Expressions.Evaluation;
using Seq.Engine.Expressions.Naming;
using Seq.Engine.Expressions.Tokenization;
using Seq.Engine.Extension;
using System.Diagnostics.CodeAnalysis;
using Seq.Engine.Indexes.Expressions;
using Seq.Engine.Indexes.Predicates;
using Seq.Engine.Values;

namespace Seq.Engine.Expressions.Ast;

public enum SeqExpressionWildcard
{
    /// <summary>
    /// Undefined is the default value, so an unset field reads as Undefined.
    /// </summary>
    Undefined,
    Some,
    Every
}
