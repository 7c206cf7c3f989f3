/*
 * Lists the token kinds a SCIM filter tokenizer produces: attribute paths, comparison operators,
 * the pr and logical keywords, literals, and parentheses and brackets. Each Superpower Token
 * attribute gives its kind a category, description or example, which Superpower uses to describe
 * tokens in parse error messages.
 */
using Superpower.Display;

namespace Seq.Features.Scim.Filters;

enum ScimFilterToken
{
    [Token(Category = "attribute name")]
    Attribute,
    
    /// <summary>
    /// A sub-attribute shares the "attribute name" category but has its own description, so errors
    /// can name it separately.
    /// </summary>
    [Token(Category = "attribute name", Description = "sub-attribute")]
    SubAttribute,
    
    [Token(Category = "operator", Example = "eq")]
    Eq,
    
    [Token(Category = "operator", Example = "ne")]
    Ne,
    
    [Token(Category = "operator", Example = "co")]
    Co,
    
    [Token(Category = "operator", Example = "sw")]
    Sw,
    
    [Token(Category = "operator", Example = "ew")]
    Ew,
    
    [Token(Category = "operator", Example = "gt")]
    Gt,
    
    [Token(Category = "operator", Example = "lt")]
    Lt,
    
    [Token(Category = "operator", Example = "ge")]
    Ge,
    
    [Token(Category = "operator", Example = "le")]
    Le,
    
    [Token(Category = "keyword", Example = "pr")]
    Pr,
    
    [Token(Category = "keyword", Example = "and")]
    And,
    
    [Token(Category = "keyword", Example = "or")]
    Or,
    
    [Token(Category = "keyword", Example = "not")]
    Not,
    
    [Token(Description = "quoted string")]
    String,
    
    [Token(Description = "number")]
    Number,
    
    /// <summary>
    /// true, false and null are tagged as keywords, like pr and and, whereas String and Number
    /// carry only a description.
    /// </summary>
    [Token(Category = "keyword", Example = "true")]
    True,
    
    [Token(Category = "keyword", Example = "false")]
    False,
    
    [Token(Category = "keyword", Example = "null")]
    Null,
    
    [Token(Example = "(")]
    LParen,
    
    [Token(Example = ")")]
    RParen,
    
    /// <summary>
    /// In SCIM filter syntax, brackets enclose a value filter on a multi-valued attribute, for
    /// example emails[type eq "work"].
    /// </summary>
    [Token(Example = "[")]
    LBracket,
    
    [Token(Example = "]")]
    RBracket
}
