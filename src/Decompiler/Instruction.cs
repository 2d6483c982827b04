namespace BlitzSharp.Decompiler;

// A parsed operand of a BASIC line in symbolic (static) form.
internal enum OperandKind
{
    /// <summary>
    /// Operand shapes a line's operands are sorted into when a listing is rebuilt.
    /// </summary>
    None,
    IntConst,
    FloatConst,
    StrConst,
    ScalarValue,
    ScalarAddr,
    ScalarStore,
    ArrayRef,
    ArrayStore,
    Func,
    Operator,
    Jump,
    Call,
    IfNot,
    OnJump,
    Dim,
    DefFn,
    Count,
    Marker,
    Unknown
}

/// <summary>
/// Kinds of item within a PRINT statement.
/// </summary>
internal enum PrintKind { Expr, Sep, Tab, Spc }
