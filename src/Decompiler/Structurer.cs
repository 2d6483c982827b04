namespace BlitzSharp.Decompiler;

/// <summary>
/// Stack-lifts the byte-code instruction list into statement trees, in one pass:
///  • every <c>PUSHV/PUSHA/PUSHC/PUSHFLT</c> and every expression <b>op</b> pushes one expression (binary
///    operators like comparisons/arithmetic; codes 14/15 are unary negate/NOT);
///  • every store op pops exactly one RHS expression; <c>PUSHARR</c>+indices are one array <i>reference</i> that a
///    store (<c>STOARRAY</c>) or a read immediately consumes;
///  • an op that is not lifted here is rejected — an uncovered op is never guessed.
/// </summary>
internal sealed class Structurer
{
    /// <summary>
    /// The source image supplies variable names, the vartab start, the DATA region bounds and raw
    /// bytes.
    /// </summary>
    private readonly BlitzImage _img;
    /// <summary>
    /// Array-init instructions feed only the array map; only _code is lifted into statements.
    /// </summary>
    private readonly List<PcodeInstr> _code;
    private readonly ArrayMap _arr;
    private readonly HashSet<int> _targets;   // addresses that jumps land on
    private readonly Stack<Expr> _st = new();
    private readonly List<Stmt> _stmts = new();
    private int _nextStart;          // start address (in bytes-file coords) of the statement in progress
    private SPrint? _print;          // open PRINT statement being accumulated
    private SInput? _input;          // open INPUT/GET statement being accumulated
    private Expr? _pendingChannel;   // the '#c' pushed before a GET/INPUT sequence. Deliberately separate
                                     // from the value stack (_st), so that the channel value is not
                                     // consumed by the next unrelated expression item instead of the
                                     // INPUT/GET target.

    public Structurer(BlitzImage img, List<PcodeInstr> code, List<PcodeInstr> arrayInit)
    {
        _img = img; _code = code;
        // The init list is scanned together with the main code so array names and dimension counts
        // are known for every array id used.
        _arr = new ArrayMap(arrayInit.Concat(code));
        _targets = code.SelectMany(x => x.TargetAddrs ?? (x.TargetAddr is int t ? [t] : [])).ToHashSet();
    }

    public DecompiledProgram Build()
    {
        int lo = 0;
        // Skipping the leading CLR keeps it out of the listing, since it is implicit on RUN.
        if (_code.Count > 0 && _code[0].Op == BL.CLR) lo = 1;   // leading lone CLR is skipped
        int hi = _code.Count, vartop = _img.VartabStart;
        // When the trailing END is dropped, its address becomes the end boundary so a jump to it
        // can still get a line of its own in Layout.
        if (hi > lo && _code[hi - 1].Op == BL.END) { hi -= 1; vartop = _code[hi].Addr; }   // trailing END → vartab tail
        // With no instructions left, the first statement starts at the end boundary.
        _nextStart = lo < hi ? _code[lo].Addr : vartop;
        for (int i = lo; i < hi; i++) Process(_code, ref i, hi);
        // Closes a PRINT still open at the end of the code; the end address is unused once nothing
        // follows.
        FlushPrint(_code.Count > 0 ? _code[hi > 0 ? hi - 1 : 0].End : 0);
        return Layout(vartop);
    }

    private void Process(List<PcodeInstr> list, ref int i, int end)
    {
        var ins = list[i];
        // A PRINT left open by a trailing ';' or ',' ends where a jump lands, so the target starts a statement.
        if (_print != null && _targets.Contains(ins.Addr)) FlushPrint(ins.Addr);
        if (TryPushExpr(ins)) return;                              // expressions stay anchored to their statement

        byte op = ins.Op;
        // Print-item ops continue the open PRINT; every other statement op closes it first, so the
        // PRINT gets the start address of its own first item.
        bool anchored = op is BL.PRTAB10 or BL.PRTOS or BL.PRTOSTAB10 or BL.PRTOSCR or BL.PRCR or BL.SPC or BL.TAB
                         or BL.PRNTOSCR or BL.PRNCR or BL.PRNTOS;
        if (!anchored && _print != null) FlushPrint(ins.Addr);     // any non-print statement ends a PRINT line

        if (ins.Kind == OperandKind.ScalarStore)
        {
            AddSimpleStmt(ins, new SAssign { Var = VarName(ins.VarId!.Value), Rhs = Pop() });
        }
        else if (ins.Kind == OperandKind.ArrayStore)
        {
            // The RHS is pushed last, so it is popped before the indices below it.
            var rhs = Pop();
            // The indices are the operand-stack top below the RHS.
            AddSimpleStmt(ins, new SArrAssign { Name = ArrName(ins.ArrId!.Value), Idx = PopN(Dims(ins.ArrId.Value)), Rhs = rhs });
        }
        else switch (op)
        {
            // ---- print family ----
            case BL.PRTOS: PrintItem(PrintKind.Expr, Pop(), ";"); break;
            case BL.PRTOSTAB10: PrintItem(PrintKind.Expr, Pop(), ","); break;
            case BL.PRTAB10: PrintItem(PrintKind.Sep, null, ","); break;
            case BL.TAB: PrintItem(PrintKind.Tab, Pop(), null); break;
            case BL.SPC: PrintItem(PrintKind.Spc, Pop(), null); break;
            case BL.PRTOSCR: PrintItem(PrintKind.Expr, Pop(), null); FlushPrint(ins.End); break;
            case BL.PRCR: EnsurePrint(); FlushPrint(ins.End); break;
            case BL.PRNTOSCR: PrintItem(PrintKind.Expr, Pop(), null); FlushPrint(ins.End); break;
            case BL.PRNTOS: FlushPrint(ins.End); break;
            // With no open PRINT, a bare PRNCR pops its channel here and builds a channel-only
            // PRINT#.
            case BL.PRNCR: _print ??= new SPrint { Start = _nextStart, IsPrintN = true, Channel = Pop(), Channelled = false }; FlushPrint(ins.End); break;
            // ---- control flow / statements ----
            case BL.TOTIs: AddSimpleStmt(ins, new STiAssign { Rhs = Pop() }); break;     // TI$=expr
            // FOR expects the loop variable already assigned its start value by the preceding
            // statement; that assignment is removed and its start address reused so a jump to it
            // lands on the FOR line.
            case BL.FOR: { var to = Pop(); var from = Pop(); var init = TakeLastAssign(); AddForStmt(ins, init, VarNameOf(to), init.Rhs, from, null); break; }
            // The popped value for 'step' sits where 'to' does in 0x11; the variable is named from
            // it, so push order must match.
            case BL.FORSTEP: { var step = Pop(); var to = Pop(); var from = Pop(); var init = TakeLastAssign(); AddForStmt(ins, init, VarNameOf(step), init.Rhs, from, to); break; }
            case BL.NEXT: AddSimpleStmt(ins, new SNext { Var = null }); break;          // bare NEXT
            case BL.NEXTVAR: AddSimpleStmt(ins, new SNext { Var = VarNameOf(Pop()) }); break;
            case BL.GOTO: AddSimpleStmt(ins, new SJump { Kw = V2.GOTO, Disp = "GOTO", Addr = ins.TargetAddr!.Value }); break;
            case BL.GOSUB: AddSimpleStmt(ins, new SJump { Kw = V2.GOSUB, Disp = "GOSUB", Addr = ins.TargetAddr!.Value }); break;
            case BL.IFGOTO: AddSimpleStmt(ins, new SIfGoto { Cond = Pop(), Addr = ins.TargetAddr!.Value }); break;
            case BL.IFNOT: AddSimpleStmt(ins, new SIfNot { Cond = Pop(), TargetAddr = ins.TargetAddr!.Value }); break;
            case BL.IFRET: AddSimpleStmt(ins, new SIfRet { Cond = Pop() }); break;
            case BL.ONGOTO: AddSimpleStmt(ins, new SOn { Sel = Pop(), Addrs = ins.TargetAddrs!, Gosub = false }); break;
            case BL.ONGOSUB: AddSimpleStmt(ins, new SOn { Sel = Pop(), Addrs = ins.TargetAddrs!, Gosub = true }); break;
            case BL.DIM: AddSimpleStmt(ins, new SDim { Name = ArrName(ins.ArrId!.Value), Sizes = PopN(ins.NDims ?? 1) }); break;
            case BL.DEFFN:   // the body expression lies between DEFFN and the closing DEFFNEND
            {
                // Function ids are spaced 7 apart starting at 2; for example id 16 gives index
                // (16-2)/7 = 2, which selects the name in the variable table.
                int nFn = (ins.FuncId!.Value - 2) / 7; string letters = FnLetters(ins.FuncId.Value);
                var body = ParseExprUntil(list, ref i, end, BL.DEFFNEND);
                // The parameter name is the variable after the function's own slot; failing that,
                // the first variable in the body, then variable 0, then "X".
                string param = nFn + 1 < _img.VarNames.Length ? VarName(nFn + 1) : FindBodyVar(body) ?? (_img.VarNames.Length > 0 ? VarName(0) : "X");
                // list[i] is now the 0x39 closer, so the next statement starts after the whole
                // body.
                AddSimpleStmt(list[i], new SDefFn { Letters = letters, Param = param, Body = body });
                break;
            }
            // ---- memory/IO ----
            case BL.POKE: { var addr = Pop(); var value = Pop(); AddSimpleStmt(ins, new SPoke { Kw = V2.POKE, Disp = "POKE", A = addr, B = value }); break; }
            case BL.WAIT: { var addr = Pop(); var mask = Pop(); AddSimpleStmt(ins, new SPoke { Kw = V2.WAIT, Disp = "WAIT", A = addr, B = mask }); break; }
            // A COLON right after SYS is absorbed so the next statement starts after it.
            case BL.SYS: if (i + 1 < end && list[i + 1].Op == BL.SYSEND) i += 1; AddSimpleStmt(list[i], new SSys { A = Pop() }); break;
            case BL.SYSEND: _nextStart = ins.End; break;       // lone COLON: keep the statement start aligned
            case BL.READSTR: case BL.READNUM: AddSimpleStmt(ins, new SRead { Target = Pop() }); break;
            case BL.CLOSE: AddSimpleStmt(ins, new SCmd { Kw = V2.CLOSE, Disp = "CLOSE", E = Pop() }); break;
            // A 0x42 that opens PRINT# keeps its channel in the PRINT statement and leaves it open
            // for the following items.
            case BL.CMD: if (IsPrintNAhead(list, i, end)) { _print = new SPrint { Start = _nextStart, IsPrintN = true, Channel = Pop(), Channelled = true }; break; }
                       AddSimpleStmt(ins, new SCmd { Kw = V2.CMD, Disp = "CMD", E = Pop() }); break;
            case BL.OPEN: AddSimpleStmt(ins, new SOpenLike { Kw = V2.OPEN, Disp = "OPEN", Params = PopFwd(ins.Count ?? 0) }); break;
            case BL.LOAD: AddSimpleStmt(ins, new SOpenLike { Kw = V2.LOAD, Disp = "LOAD", Params = PopFwd(ins.Count ?? 0) }); break;
            case BL.SAVE: AddSimpleStmt(ins, new SOpenLike { Kw = V2.SAVE, Disp = "SAVE", Params = PopFwd(ins.Count ?? 0) }); break;
            case BL.VERIFY: AddSimpleStmt(ins, new SOpenLike { Kw = V2.VERIFY, Disp = "VERIFY", Params = PopFwd(ins.Count ?? 0) }); break;
            // ---- file I/O GET/INPUT# ----
            case BL.CMDIN: _pendingChannel = Pop(); break;
            case 0x50: _input = new SInput { Start = _nextStart, Targets = new List<Expr>() }; break;   // INPUT
            case 0x55: case 0x57:  // target inside an INPUT list
                EnsureInput(); _input!.Targets.Add(Pop()); break;
            case 0x51: case 0x53:  // last target of an INPUT list: closes the statement
                // Only this op adds the INPUT statement; 0x55/0x57 only add targets to it.
                EnsureInput(); _input!.Targets.Add(Pop()); _stmts.Add(_input); _nextStart = ins.End; _input = null; break;
            case BL.GET: { var tgt = Pop(); var ch = _pendingChannel; _pendingChannel = null; AddSimpleStmt(ins, new SGet { Target = tgt, Channel = ch }); break; }  // non-INPUT GET
            // ---- no-operand statements ----
            case BL.CLR: AddSimpleStmt(ins, new SSimple { Kw = V2.CLR, Text = "CLR" }); break;
            case BL.RESTORE: AddSimpleStmt(ins, new SSimple { Kw = V2.RESTORE, Text = "RESTORE" }); break;
            case BL.RETURN: AddSimpleStmt(ins, new SSimple { Kw = V2.RETURN, Text = "RETURN" }); break;
            case BL.STOP: AddSimpleStmt(ins, new SSimple { Kw = V2.STOP, Text = "STOP" }); break;
            case BL.END: AddSimpleStmt(ins, new SSimple { Kw = V2.END, Text = "END" }); break;
            case BL.NEW: AddSimpleStmt(ins, new SSimple { Kw = V2.NEW, Text = "NEW" }); break;
            // Failing on an unknown op stops it from leaving the value stack out of step.
            default: throw new BlitzDecompileException($"unhandled opcode ${op:X2} at ${ins.Addr:X4} ({ins.Mnemonic}) — program may contain raw 6502 or be self-modifying; try the disassembly (/Fdis)");
        }
    }

    /// <summary>Lifts an expression-pushing instruction: returns true if it was a value/operator (pushed a node).</summary>
    private bool TryPushExpr(PcodeInstr ins)
    {
        switch (ins.Kind)
        {
            case OperandKind.IntConst: _st.Push(new NumExpr { Text = ins.IntVal!.Value.ToString() }); return true;
            case OperandKind.FloatConst: _st.Push(new NumExpr { Text = CbmFloat.FormatExact(ins.FloatVal!.Value, ins.FloatBytes!) }); return true;
            case OperandKind.StrConst: _st.Push(new StrExpr { Bytes = ins.StrBytes! }); return true;
            case OperandKind.ScalarValue or OperandKind.ScalarAddr: _st.Push(new VarExpr { Name = VarName(ins.VarId!.Value) }); return true;
            case OperandKind.ArrayRef: _st.Push(new ArrExpr { Name = ArrName(ins.ArrId!.Value), Indices = PopN(Dims(ins.ArrId.Value)) }); return true;
            case OperandKind.Call: _st.Push(new CallExpr { Letters = FnLetters(ins.FuncId!.Value), Arg = Pop() }); return true;
            // The output token is the opcode plus 0x94; for example SGN 0x20 becomes 0xb4.
            case OperandKind.Func:   // each function lifts to its v2 token equivalent
                _st.Push(new FuncExpr { V2Token = (byte)(ins.Op + 0x94), Name = ins.Mnemonic, Args = PopN(Arity(ins.Op)) });
                return true;
            case OperandKind.Operator:
                if (ins.Op is BL.UMINUS or BL.NOT) _st.Push(new UnaryExpr { Op = ins.Op, X = Pop() });   // negate or NOT
                else { var r = Pop(); var l = Pop(); _st.Push(new BinExpr { Op = ins.Op, L = l, R = r }); }
                return true;
            default:
                switch (ins.Op)
                {
                    case BL.PI: _st.Push(new AtomTokenExpr { Token = V2.PI, Text = "{PI}" }); return true;
                    case BL.TI: _st.Push(new AtomTokenExpr { Text = "TI" }); return true;
                    case BL.ST: _st.Push(new AtomTokenExpr { Text = "ST" }); return true;
                    case BL.TISTR: _st.Push(new AtomTokenExpr { Text = "TI$" }); return true;
                }
                // Returning false sends the instruction on to the statement handling.
                return false;
        }
    }

    /// <summary>
    /// Parses an embedded expression (the DEF FN body between 0x37 and the closing 0x39) to its own expression
    /// root. The caller's operand stack is saved, the body's pushes/ops run against a fresh empty stack until
    /// the closer, and the saved stack is restored. <paramref name="i"/> is left at the 0x39 closer.
    /// Any non-expression op inside the span is rejected rather than misconsumed.
    /// </summary>
    private Expr ParseExprUntil(List<PcodeInstr> list, ref int i, int end, byte stopOp)
    {
        // Reversing the copy keeps the original order, since the Stack constructor pushes in
        // enumeration order.
        var saved = new Stack<Expr>(_st.Reverse());
        _st.Clear();
        for (i = i + 1; i < end && list[i].Op != stopOp; i++)
            if (!TryPushExpr(list[i])) throw new BlitzDecompileException($"non-expression opcode ${list[i].Op:X2} inside DEF FN body at ${list[i].Addr:X4}");
        // Any extra values left over from the body are thrown away by the Clear that follows.
        var body = Pop();
        _st.Clear();
        foreach (var e in saved.Reverse()) _st.Push(e);
        return body;
    }

    /// <summary>
    /// Each statement starts where the previous one ended, so jump targets match statement start
    /// addresses exactly.
    /// </summary>
    private void AddSimpleStmt(PcodeInstr last, Stmt s) { s.Start = _nextStart; _stmts.Add(s); _nextStart = last.End; }
    private void AddForStmt(PcodeInstr last, SAssign removedInit, string v, Expr init, Expr lim, Expr? step)
    {
        var f = new SFor { Var = v, Init = init, Limit = lim, Step = step, Start = removedInit.Start };
        _stmts.Add(f); _nextStart = last.End;
    }
    private SAssign TakeLastAssign()
    {
        // The loop-variable assignment must be the last emitted statement; it is folded into the FOR.
        if (_stmts.Count > 0 && _stmts[^1] is SAssign a) { _stmts.RemoveAt(_stmts.Count - 1); return a; }
        throw new BlitzDecompileException("FOR not preceded by its loop-variable assignment (unexpected p-code shape)");
    }
    /// <summary>
    /// An INPUT list takes the pending channel as INPUT# the first time it is opened.
    /// </summary>
    private void EnsureInput() { if (_input is null) { _input = new SInput { Start = _nextStart, Targets = new List<Expr>(), IsInputN = _pendingChannel is not null, Channel = _pendingChannel }; _pendingChannel = null; } }

    /// <summary>True for the instructions the expression branch of Process handles (push a value or pop one).</summary>
    private static bool IsExprOp(PcodeInstr ins) =>
        ins.Kind is OperandKind.IntConst or OperandKind.FloatConst or OperandKind.StrConst or OperandKind.ScalarValue or OperandKind.ScalarAddr
           or OperandKind.ArrayRef or OperandKind.Func or OperandKind.Operator or OperandKind.Call
        || ins.Op is BL.PI or BL.TI or BL.ST or BL.TISTR;   // PI / TI / ST / TI$ atom tokens

    /// <summary>Look-ahead deciding whether a 0x42 opens a PRINT# statement rather than a CMD: scanning past the
    /// expression and print-item instructions, the next other instruction decides — a 0x44 directly after an
    /// expression item means CMD, otherwise any of 0x43/0x44/0x45 means PRINT#.</summary>
    private static bool IsPrintNAhead(List<PcodeInstr> list, int i, int end)
    {
        for (int k = i + 1; k < end; k++)
        {
            var x = list[k];
            if (IsExprOp(x)) continue;                    // still lexing the channel expression
            if (x.Op is BL.PRTAB10 or BL.PRTOS or BL.PRTOSTAB10 or BL.SPC or BL.TAB) continue;  // ; , SPC TAB
            // A 0x44 right after an expression means the channel expression stood alone, which is
            // read as CMD.
            if (x.Op == BL.PRNCR && k > i + 1 && IsExprOp(list[k - 1])) return false;
            return x.Op is BL.PRNTOSCR or BL.PRNCR or BL.PRNTOS;
        }
        return false;
    }

    private void EnsurePrint() => _print ??= new SPrint { Start = _nextStart };
    private void PrintItem(PrintKind k, Expr? e, string? sep) { EnsurePrint(); _print!.Parts.Add((k, e, sep)); }
    private void FlushPrint(int endAddr)
    {
        if (_print is null) return;
        _stmts.Add(_print); _nextStart = endAddr; _print = null;
    }

    /// <summary>
    /// An array the map does not know is treated as one-dimensional.
    /// </summary>
    private int Dims(int id) { if (!_arr.TryName(id, out _, out int n)) return 1; return n; }

    /// <summary>
    /// Ids outside the name table get a made-up name such as V12 instead of failing.
    /// </summary>
    private string VarName(int id) => _img.VarName(id);
    private string VarNameOf(Expr e) => (e as VarExpr)?.Name ?? throw new BlitzDecompileException("expected a variable lvalue but found an expression (unexpected p-code shape)");
    private string ArrName(int id) => _arr.Name(id);

    /// <summary>Function name letters, without a leading "FN".</summary>
    private string FnLetters(int id) { int n = (id - 2) / 7; string nm = n >= 0 && n < _img.VarNames.Length ? BlitzDecompiler.DecodeName(_img.VarNames[n]) : ""; return nm.StartsWith("FN") ? nm[2..] : nm; }
    private static string? FindBodyVar(Expr e) => e switch { VarExpr v => v.Name, BinExpr b => FindBodyVar(b.L) ?? FindBodyVar(b.R), UnaryExpr u => FindBodyVar(u.X), FuncExpr f => f.Args.Select(FindBodyVar).FirstOrDefault(x => x is not null), CallExpr c => FindBodyVar(c.Arg), ArrExpr a => a.Indices.Select(FindBodyVar).FirstOrDefault(x => x is not null), _ => null };
    private static int Arity(byte op) => op is BL.LEFTs or BL.RIGHTs ? 2 : op == BL.MIDs ? 3 : 1;   // LEFT$/RIGHT$ = 2 params, MID$ = 3 params

    private Expr Pop() => _st.Count > 0 ? _st.Pop() : throw new BlitzDecompileException("value-stack underflow — malformed or non-Blitz p-code");
    /// <summary>
    /// The values come off the stack in reverse, so the list is reversed back into source order.
    /// </summary>
    private List<Expr> PopN(int n) { var l = new List<Expr>(n); for (int k = 0; k < n; k++) l.Add(Pop()); l.Reverse(); return l; }
    private List<Expr> PopFwd(int n) { var l = new List<Expr>(n); for (int k = 0; k < n; k++) l.Add(Pop()); return l; }  // in-order (not reversed) for OPEN/SAVE/VERIFY word order

    // ------------------------------- layout ---------------------------------

    private DecompiledProgram Layout(int endAddr)
    {
        // Control-flow targets must start a line.

        // pack statements into lines of at most 250 chars; a jump target always opens a new line, and a line
        // holding an IF is never split for length.
        var groups = new List<(int? StartAddr, List<Stmt> Stmts)>();
        // After an IF the rest of the line runs only on the true branch, so the 250-character
        // limit no longer splits the line.
        int len = 0; bool afterIf = false;
        foreach (var s in _stmts)
        {
            int est = EstimateLen(s);
            bool newLine = groups.Count == 0 || _targets.Contains(s.Start);
            // 250 leaves room for the 255-byte line limit of the tokenized listing.
            bool overflow = groups.Count > 0 && !afterIf && len + 1 + est > 250;
            if (newLine || overflow) { groups.Add((s.Start, new())); len = 0; afterIf = false; }
            groups[^1].Stmts.Add(s);
            len += est + 1;   // statement + the ':' separator that packs the next one onto this line
            if (s is SIfNot) afterIf = true;
        }
        foreach (var d in BuildDataStmts()) groups.Add((null, new List<Stmt> { d }));
        // Here vartop is the END address, or the vartab start when there was no trailing END.
        if (_targets.Contains(endAddr)) groups.Add((endAddr, new()));   // a branch may target the (dropped) trailing END

        // line numbers: step 10 unless the program is too large, then step 1
        int n = groups.Count;
        // 0xf9f6 is 63990, so step 10 keeps the largest line number within the BASIC range; for
        // example 6399 lines fit, 6400 do not.
        int step = n > 0 && 10L * n <= 0xf9f6 ? 10 : 1;
        var addrToLine = new Dictionary<int, int>();
        var lineNo = new int[n];
        for (int k = 0; k < n; k++) { lineNo[k] = (k + 1) * step; if (groups[k].StartAddr is int a) addrToLine[a] = lineNo[k]; }

        // These are the load address $0801 bytes, stored low byte first.
        var prg = new List<byte> { 0x01, 0x08 };
        var txt = new System.Text.StringBuilder();
        int addr = 0x0801;
        for (int k = 0; k < n; k++)
        {
            var ob = new BasOut();
            var ss = groups[k].Stmts;
            for (int q = 0; q < ss.Count; q++)
            {
                // A statement with NoColonAfter is followed by a space, not a ':', before the next
                // one on the same line.
                if (q > 0 && !ss[q - 1].NoColonAfter) ob.Text(":"); else if (q > 0) ob.Space();
                ss[q].Emit(ob);
            }
            var (bytes, text) = ob.Render(addr =>
            {
                if (!addrToLine.TryGetValue(addr, out int ln))
                    throw new BlitzDecompileException($"jump target ${addr:X4} is not a line/statement boundary — program may be hand-modified or jump into mid-statement");
                return ln;
            });
            // Link (2) + line number (2) + body + terminating 0 byte.
            int linkLen = 4 + bytes.Length + 1;
            int nextAddr = addr + linkLen;
            prg.Add((byte)(nextAddr & 0xff)); prg.Add((byte)(nextAddr >> 8));
            prg.Add((byte)(lineNo[k] & 0xff)); prg.Add((byte)(lineNo[k] >> 8));
            prg.AddRange(bytes);
            prg.Add(0x00);
            addr = nextAddr;
            txt.Append(lineNo[k]).Append(' ').Append(text).Append('\n');
        }
        prg.Add(0x00); prg.Add(0x00);   // end-of-program link
        return new DecompiledProgram { Prg = prg.ToArray(), Text = txt.ToString() };
    }

    /// <summary>
    /// A fake line number 99999 is used while rendering, so targets are counted at five digits, as
    /// much as any real line number.
    /// </summary>
    private static int EstimateLen(Stmt s) { var b = new BasOut(); s.Emit(b); return b.Render(_ => 99999).Item1.Length + b.TextExtra; }

    // ------------------------------- DATA -----------------------------------

    private List<Stmt> BuildDataStmts()
    {
        // Strings, in memory order as READ by the program, until the program image begins.
        var strs = new List<byte[]>();
        int a = _img.DataStart;
        // Each string is stored as a length byte and then its bytes; the scan stops one byte
        // before the program start.
        while (a < _img.ProgStart - 1)
        {
            int len = _img.ByteAt(a); a += 1;
            var b = new byte[len]; for (int k = 0; k < len; k++) b[k] = _img.ByteAt(a + k);
            strs.Add(b); a += len;
        }
        // Wrap into DATA statements; each DATA statement is its own line.
        var stmts = new List<Stmt>();
        // 5 covers the DATA keyword and its separator; a line is closed before it passes 240.
        var cur = new List<byte[]>(); int lineLen = 5;
        foreach (var v in strs)
        {
            // One byte per string goes to the comma separator, plus two for quotes when they are
            // needed.
            int cost = v.Length + 1 + (Petscii.DataNeedsQuotes(v) ? 2 : 0);
            if (cur.Count > 0 && lineLen + cost > 240) { stmts.Add(new SData { Items = cur }); cur = new(); lineLen = 5; }
            cur.Add(v); lineLen += cost;
        }
        if (cur.Count > 0) stmts.Add(new SData { Items = cur });
        return stmts;
    }
}
