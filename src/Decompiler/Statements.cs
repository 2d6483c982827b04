/*
 * Statement nodes that each write one BASIC statement through BasOut. Emit calls BasOut in order:
 * Token for keywords (token byte plus display text), Text for literal characters, Space, and
 * LineRef for jump targets. LineRef receives a virtual address, so translating it into a line
 * number is left to BasOut. Start records where a statement began, and NoColonAfter tells the line
 * writer to omit the separating colon.
 */
using System.Collections.Generic;

namespace BlitzSharp.Decompiler;

/// <summary>Reconstructed statement; Emit writes it out through BasOut.</summary>
internal abstract class Stmt
{
    /// <summary>
    /// The virtual address of the statement's first instruction; Emit never reads it.
    /// </summary>
    public int Start;          // virtual address of statement start
    public bool NoColonAfter; // set by IF ... THEN, which takes no ":" before the next statement
    public abstract void Emit(BasOut o);
}

internal sealed class SAssign : Stmt
{
    public string Var = default!;
    public Expr Rhs = default!;
    /// <summary>
    /// No LET keyword is written; only the = sign is tokenized, with no spaces around it.
    /// </summary>
    public override void Emit(BasOut o) { o.Text(Var); o.Token(V2.EQL, "="); Rhs.Emit(o); }
}

/// <summary>Indexed store: NAME(i,...) = rhs</summary>
internal sealed class SArrAssign : Stmt
{
    public string Name = default!;
    public List<Expr> Idx = default!;
    public Expr Rhs = default!;
    public override void Emit(BasOut o)
    {
        o.Text(Name); o.Text("(");
        for (int k = 0; k < Idx.Count; k++) { if (k > 0) o.Text(","); Idx[k].Emit(o); }
        // Indices are written comma-separated with no spaces, as ArrExpr writes them.
        o.Text(")"); o.Token(V2.EQL, "="); Rhs.Emit(o);
    }
}

/// <summary>TI$ = rhs.</summary>
internal sealed class STiAssign : Stmt
{
    public Expr Rhs = default!;
    /// <summary>
    /// TI$ goes out as plain text while = is a token.
    /// </summary>
    public override void Emit(BasOut o) { o.Text("TI$"); o.Token(V2.EQL, "="); Rhs.Emit(o); }
}

internal sealed class SFor : Stmt
{
    public string Var = default!;
    public Expr Init = default!;
    public Expr Limit = default!;
    public Expr? Step;
    /// <summary>
    /// Spaces go around TO and STEP but not around =; a null Step leaves the STEP clause out
    /// entirely.
    /// </summary>
    public override void Emit(BasOut o)
    {
        o.Token(V2.FOR, "FOR"); o.Space(); o.Text(Var); o.Token(V2.EQL, "="); Init.Emit(o);
        o.Space(); o.Token(V2.TO, "TO"); o.Space(); Limit.Emit(o);
        if (Step is not null) { o.Space(); o.Token(V2.STEP, "STEP"); o.Space(); Step.Emit(o); }
    }
}

internal sealed class SNext : Stmt
{
    public string? Var;
    /// <summary>
    /// A null Var gives a bare NEXT.
    /// </summary>
    public override void Emit(BasOut o) { o.Token(V2.NEXT, "NEXT"); if (Var is not null) { o.Space(); o.Text(Var); } }
}

/// <summary>Keyword followed by a line reference (GOTO, GOSUB, ...).</summary>
internal sealed class SJump : Stmt
{
    public byte Kw;        // keyword token
    public string Disp = default!;    // keyword text
    public int Addr;        // virtual target
    /// <summary>
    /// Addr is a virtual address; LineRef turns it into the written line reference.
    /// </summary>
    public override void Emit(BasOut o) { o.Token(Kw, Disp); o.Space(); o.LineRef(Addr); }
}

internal sealed class SIfGoto : Stmt
{
    public Expr Cond = default!;
    public int Addr;
    /// <summary>
    /// The target follows THEN directly, with no GOTO keyword.
    /// </summary>
    public override void Emit(BasOut o) { o.Token(V2.IF, "IF"); o.Space(); Cond.Emit(o); o.Space(); o.Token(V2.THEN, "THEN"); o.Space(); o.LineRef(Addr); }
}

internal sealed class SIfNot : Stmt
{
    public Expr Cond = default!;
    public int TargetAddr;
    /// <summary>
    /// SIfNot is the only statement here that sets NoColonAfter, so the statement that follows
    /// comes right after THEN.
    /// </summary>
    public SIfNot() { NoColonAfter = true; }
    /// <summary>
    /// Emit stops at THEN and never writes TargetAddr.
    /// </summary>
    public override void Emit(BasOut o) { o.Token(V2.IF, "IF"); o.Space(); Cond.Emit(o); o.Space(); o.Token(V2.THEN, "THEN"); }
}

/// <summary>IF cond THEN RETURN</summary>
internal sealed class SIfRet : Stmt
{
    public Expr Cond = default!;
    public override void Emit(BasOut o) { o.Token(V2.IF, "IF"); o.Space(); Cond.Emit(o); o.Space(); o.Token(V2.THEN, "THEN"); o.Space(); o.Token(V2.RETURN, "RETURN"); }
}

internal sealed class SOn : Stmt
{
    public Expr Sel = default!;
    public int[] Addrs = default!;
    public bool Gosub;
    public override void Emit(BasOut o)
    {
        // Gosub chooses the keyword; the selector expression sits between ON and that keyword.
        o.Token(V2.ON, "ON"); o.Space(); Sel.Emit(o); o.Space(); if (Gosub) o.Token(V2.GOSUB, "GOSUB"); else o.Token(V2.GOTO, "GOTO"); o.Space();
        // Targets are comma-separated line references, and an empty array leaves nothing after the
        // keyword.
        for (int k = 0; k < Addrs.Length; k++) { if (k > 0) o.Text(","); o.LineRef(Addrs[k]); }
    }
}

/// <summary>PRINT / PRINT#. Each part is an expression (with optional trailing
/// text), a separator, or a TAB( / SPC( item.</summary>
internal sealed class SPrint : Stmt
{
    public bool IsPrintN;
    public Expr? Channel;
    public bool Channelled; // a comma followed the channel (PRINT#hhh,)
    public override void Emit(BasOut o)
    {
        // PRINT# needs a non-null Channel, since the null-forgiving access throws otherwise. Plain
        // PRINT adds a space only when there are parts, so an empty PRINT is the bare keyword.
        if (IsPrintN) { o.Token(V2.PRINTN, "PRINT#"); o.Space(); Channel!.Emit(o); if (Channelled) o.Text(","); }
        else { o.Token(V2.PRINT, "PRINT"); if (Parts.Count > 0) o.Space(); }
        // For Expr parts, disp is optional text after the expression. For Sep parts it is the
        // separator and must be set. TAB( and SPC( carry the opening parenthesis in their token
        // text, and the closing one is written as text.
        foreach (var (kind, e, disp) in Parts)
        {
            switch (kind)
            {
                case PrintKind.Expr: e!.Emit(o); if (disp is not null) o.Text(disp); break;
                case PrintKind.Sep: o.Text(disp!); break;
                case PrintKind.Tab: o.Token(V2.TAB, "TAB("); e!.Emit(o); o.Text(")"); break;
                case PrintKind.Spc: o.Token(V2.SPC, "SPC("); e!.Emit(o); o.Text(")"); break;
            }
        }
    }
    /// <summary>
    /// This list starts empty, so a statement with no parts still emits safely.
    /// </summary>
    public List<(PrintKind, Expr?, string?)> Parts = new();
}

/// <summary>Two-argument statement: keyword a,b (POKE etc.).</summary>
internal sealed class SPoke : Stmt
{
    public byte Kw;
    public string Disp = default!;
    public Expr A = default!;
    public Expr B = default!;
    public override void Emit(BasOut o)
    {
        // Kw and Disp are set by whoever builds the node, so the same two-argument shape serves
        // POKE and any other keyword.
        o.Token(Kw, Disp);
        o.Space(); A.Emit(o); o.Text(","); B.Emit(o);
    }
}

/// <summary>SYS expr</summary>
internal sealed class SSys : Stmt
{
    public Expr A = default!;
    public override void Emit(BasOut o) { o.Token(V2.SYS, "SYS"); o.Space(); A.Emit(o); }
}

/// <summary>READ target</summary>
internal sealed class SRead : Stmt
{
    public Expr Target = default!;   // scalar var or subscripted element
    public override void Emit(BasOut o) { o.Token(V2.READ, "READ"); o.Space(); Target.Emit(o); }
}

internal sealed class SInput : Stmt
{
    public List<Expr> Targets = default!;
    public bool IsInputN;
    public Expr? Channel;
    public override void Emit(BasOut o)
    {
        // INPUT# needs a non-null Channel and always writes a comma after it; an empty Targets
        // list leaves only the keyword and a space.
        if (IsInputN) { o.Token(V2.INPUTN, "INPUT#"); o.Space(); Channel!.Emit(o); o.Text(","); }
        else { o.Token(V2.INPUT, "INPUT"); o.Space(); }
        for (int k = 0; k < Targets.Count; k++) { if (k > 0) o.Text(","); Targets[k].Emit(o); }
    }
}

internal sealed class SGet : Stmt
{
    public Expr Target = default!;
    public Expr? Channel;
    public override void Emit(BasOut o)
    {
        o.Token(V2.GET, "GET");
        o.Space();
        // The channel form writes # as plain text, giving GET #ch,target, whereas PRINT# and
        // INPUT# are single tokens.
        if (Channel is not null) { o.Text("#"); Channel.Emit(o); o.Text(","); }
        Target.Emit(o);
    }
}

internal sealed class SOpenLike : Stmt
{
    public byte Kw;
    public string Disp = default!;
    public List<Expr> Params = default!;
    public override void Emit(BasOut o)
    {
        // Parameters are comma-separated with no spaces; an empty list leaves only the keyword and
        // a space.
        o.Token(Kw, Disp);
        o.Space();
        for (int k = 0; k < Params.Count; k++) { if (k > 0) o.Text(","); Params[k].Emit(o); }
    }
}

internal sealed class SDim : Stmt
{
    public string Name = default!;
    public List<Expr> Sizes = default!;
    public override void Emit(BasOut o)
    {
        // Each node dimensions exactly one array.
        o.Token(V2.DIM, "DIM"); o.Space(); o.Text(Name);
        o.Text("(");
        for (int k = 0; k < Sizes.Count; k++) { if (k > 0) o.Text(","); Sizes[k].Emit(o); }
        o.Text(")");
    }
}

internal sealed class SDefFn : Stmt
{
    public string Letters = default!;
    public string Param = default!;
    public Expr Body = default!;
    public override void Emit(BasOut o)
    {
        // FN is written as a token with the letters right after it, with no space between them.
        o.Token(V2.DEF, "DEF"); o.Space(); o.Token(V2.FN, "FN"); o.Text(Letters);
        o.Text("("); o.Text(Param); o.Text(")"); o.Token(V2.EQL, "="); Body.Emit(o);
    }
}

internal sealed class SCmd : Stmt
{
    public byte Kw;
    public string Disp = default!;
    public Expr E = default!;
    /// <summary>
    /// The keyword and its single expression are set by the builder of the node.
    /// </summary>
    public override void Emit(BasOut o) { o.Token(Kw, Disp); o.Space(); E.Emit(o); }
}

internal sealed class SSimple : Stmt
{
    public byte Kw;
    public string Text = default!;
    /// <summary>
    /// A bare keyword with no operands.
    /// </summary>
    public override void Emit(BasOut o) { o.Token(Kw, Text); }
}

internal sealed class SData : Stmt
{
    public List<byte[]> Items = default!;  // each item = raw bytes (printer quotes-if-needed itself)
    public override void Emit(BasOut o)
    {
        o.Token(V2.DATA, "DATA"); o.Space();
        for (int k = 0; k < Items.Count; k++)
        {
            if (k > 0) o.Text(",");
            // The last argument to Raw is 2 when Petscii.DataNeedsQuotes reports the item needs
            // quotes and 0 otherwise; 2 is the same value StrExpr passes for string constants.
            o.Raw(Items[k], Petscii.DataItem(Items[k]), Petscii.DataNeedsQuotes(Items[k]) ? 2 : 0);
        }
    }
}
