/*
 * Defines one internal enum with four values: Expr, Sep, Tab and Spc.
 */
namespace BlitzSharp.Decompiler;

internal enum PrintKind { Expr, Sep, Tab, Spc }
