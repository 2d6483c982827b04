using System;
using System.Collections.Generic;

namespace BlitzSharp.Decompiler;

/// <summary>Expression node. When a binary or unary expression is the operand
/// of another operator, Child wraps it in parentheses.</summary>
internal abstract class Expr
{
    public abstract void Emit(BasOut o);
    /// <summary>True for atoms (literals, variables, array refs, function calls).</summary>
    public abstract bool IsAtom { get; }
    /// <summary>
    /// Writes e as an operand of another operator, wrapping binary and unary nodes in parentheses.
    /// </summary>
    public static void Child(BasOut o, Expr e)
    {
        // Every non-atom operand is parenthesised regardless of precedence, so (A+B)*C and A+(B*C)
        // both come out unambiguous without a precedence table.
        bool paren = e is BinExpr || e is UnaryExpr;
        if (paren) o.Text("(");
        e.Emit(o);
        if (paren) o.Text(")");
    }
}

/// <summary>Array element: the name and its indices.</summary>
internal sealed class ArrExpr : Expr
{
    public override bool IsAtom => true;
    public string Name = default!;
    public List<Expr> Indices = default!;
    public override void Emit(BasOut o)
    {
        o.Text(Name); o.Text("(");
        for (int k = 0; k < Indices.Count; k++) { if (k > 0) o.Text(","); Indices[k].Emit(o); }
        o.Text(")");
    }
}

/// <summary>Built-in function call: the function token and name, then its
/// comma-separated arguments in parentheses.</summary>
internal sealed class FuncExpr : Expr
{
    public override bool IsAtom => true;
    public byte V2Token;
    public string Name = default!;
    public List<Expr> Args = default!;
    public override void Emit(BasOut o)
    {
        // Writes the function's own token and name, then the arguments separated by commas with no
        // spaces.
        o.Token(V2Token, Name); o.Text("(");
        for (int k = 0; k < Args.Count; k++) { if (k > 0) o.Text(","); Args[k].Emit(o); }
        o.Text(")");
    }
}

/// <summary>FN x(expr)</summary>
internal sealed class CallExpr : Expr
{
    public override bool IsAtom => true;
    public string Letters = default!;
    public Expr Arg = default!;
    /// <summary>
    /// Token 165 is FN; the letters and argument follow as plain text.
    /// </summary>
    public override void Emit(BasOut o) { o.Token(V2.FN, "FN"); o.Text(Letters); o.Text("("); Arg.Emit(o); o.Text(")"); }
}

internal sealed class BinExpr : Expr
{
    public override bool IsAtom => false;
    public byte Op;
    public Expr L = default!;
    public Expr R = default!;
    public override void Emit(BasOut o) { Child(o, L); Tok.BinOp(o, Op); Child(o, R); }
}

internal sealed class UnaryExpr : Expr
{
    public override bool IsAtom => false;
    public byte Op;
    public Expr X = default!;
    public override void Emit(BasOut o)
    {
        // Op 0x0F is NOT and gets a trailing space so the operand does not run into the keyword;
        // any other op is treated as unary minus.
        if (Op == BL.NOT) { o.Token(V2.NOT, "NOT"); o.Text(" "); }
        else o.Token(V2.SUB, "-");
        Child(o, X);
    }
}

/// <summary>Numeric constant, written as its text.</summary>
internal sealed class NumExpr : Expr
{
    public override bool IsAtom => true;
    public string Text = default!;
    public override void Emit(BasOut o) => o.Text(Text);
}

/// <summary>String constant: its bytes go to the PRG as they are, in quotes.</summary>
internal sealed class StrExpr : Expr
{
    public override bool IsAtom => true;
    public byte[] Bytes = default!;
    public override void Emit(BasOut o) => o.Raw(Bytes, Petscii.DataItem(Bytes), 2);
}

internal sealed class VarExpr : Expr
{
    public override bool IsAtom => true;
    public string Name = default!;
    public override void Emit(BasOut o) => o.Text(Name);
}

/// <summary>PI, TI, ST or TI$. Token 0 means the name is plain text, as for TI, ST and TI$;
/// PI is token 0xFF.</summary>
internal sealed class AtomTokenExpr : Expr
{
    public override bool IsAtom => true;
    public byte Token;
    public string Text = default!;
    public override void Emit(BasOut o) { if (Token != 0) o.Token(Token, Text); else o.Text(Text); }
}
