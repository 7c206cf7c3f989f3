/*
 * Node for a property reference, either a user property or a built-in one flagged by IsBuiltIn; a
 * null name throws.
 */
using System;
using System.Diagnostics;
using Seq.Engine.Expressions.Debugging;

namespace Seq.Engine.Expressions.Ast;

[DebuggerDisplay("{DumpFormat}")]
public class SeqPropertyExpression : SeqExpression
{
   private readonly string _propertyName;
   private readonly bool _isBuiltIn;

   public SeqPropertyExpression(string propertyName, bool isBuiltIn)
   {
      _propertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
      _isBuiltIn = isBuiltIn;
   }

   /// <summary>
   /// Built-in names are matched against alias keys that have their '@' stripped, so they are
   /// expected here without that prefix.
   /// </summary>
   public string PropertyName => _propertyName;
   public bool IsBuiltIn => _isBuiltIn;
}
