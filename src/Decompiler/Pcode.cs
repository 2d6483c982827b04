/*
 * Turns the bytes of a compiled image into PcodeInstr records. Decode walks forward from a start
 * address, calling DecodeOne and advancing by each instruction's Length. DecodeOne reads the
 * opcode byte and classifies it in a fixed order: first by opcode ranges, then through a table of
 * operand-free markers, then through a switch over the opcodes that carry operands. It fills only
 * the fields that match the chosen Kind. Every read goes through BlitzImage.ByteAt, so addresses
 * are virtual. Multi-byte operands use both byte orders: jump targets, CALLFN ids, DIM array ids
 * and word constants are big-endian, while variable and array keys, DEF FN ids and DIM names are
 * little-endian.
 */
using System;
using System.Collections.Generic;

namespace BlitzSharp.Decompiler;

/// <summary>Reads p-code instructions out of a loaded compiled image.</summary>
internal sealed class PcodeDecoder
{
    /// <summary>
    /// The decoder keeps no state besides the image, so DecodeOne can be called at any address and
    /// in any order.
    /// </summary>
    private readonly BlitzImage _img;

    public PcodeDecoder(BlitzImage img) { _img = img; }

    /// <summary>Decodes instructions from startAddr up to (not including) endAddr.</summary>
    public List<PcodeInstr> Decode(int startAddr, int endAddr)
    {
        var list = new List<PcodeInstr>();
        int addr = startAddr;
        // Only the start of each instruction is tested against endAddr, so the last instruction is
        // decoded whole even when its operands run past endAddr; a 3-byte jump at endAddr-1 still
        // gets Length 3.
        while (addr < endAddr)
        {
            var ins = DecodeOne(addr);
            list.Add(ins);
            if (ins.Length <= 0) break;
            addr += ins.Length;
        }
        return list;
    }

    /// <summary>Byte at a virtual address; 0 outside the file.</summary>
    private byte B(int addr) => _img.ByteAt(addr);

    /// <summary>
    /// Bytes 0x34, 0x12 give 0x1234.
    /// </summary>
    private int WordLE(int addr) => B(addr) | B(addr + 1) << 8;
    /// <summary>
    /// The same bytes 0x34, 0x12 give 0x3412 here.
    /// </summary>
    private int WordBE(int addr) => B(addr) << 8 | B(addr + 1);

    public PcodeInstr DecodeOne(int addr)
    {
        byte op = B(addr);
        // These defaults are one byte and Kind Marker; each branch below overrides only what it
        // needs, so the marker table only has to set a mnemonic.
        var ins = new PcodeInstr { Addr = addr, Op = op, Length = 1, Kind = OperandKind.Marker };

        // These range checks run before the marker table and the switch, and none of their ranges
        // overlaps an opcode listed there.
        if (op >= 0x01 && op <= 0x0F)
        {
            ins.Kind = OperandKind.Operator;
            ins.Mnemonic = Mnemonics.Operator(op) ?? $"OP_{op:X2}";
            return ins;
        }
        // Adding 148 maps each function opcode to its BASIC token: 0x20 becomes 180 (SGN) and 0x36
        // becomes 202 (MID$).
        if (op >= 0x20 && op <= 0x36 && Mnemonics.Func(op) is string fn)
        {
            ins.Kind = OperandKind.Func; ins.Mnemonic = fn;
            return ins;
        }
        if (op >= 0x80 && op <= 0x9F)
        {
            // The variable number is the opcode minus 0x80, so 0x85 gives VarId 5 and the range
            // reaches variables 0 to 31.
            ins.Kind = OperandKind.ScalarValue; ins.VarId = op - 0x80; ins.Mnemonic = "PUSHV";
            return ins;
        }
        if (op >= 0xB0 && op <= 0xBF)
        {
            // 0xB0..0xBF push the constants 0 to 15 with no operand byte.
            ins.Kind = OperandKind.IntConst; ins.IntVal = op - 0xB0; ins.Mnemonic = "PUSHC";
            return ins;
        }
        if (op >= 0xF0)
        {
            // 0xF0..0xFF continue the small constants at 16 to 31, so 0xF3 gives 19.
            ins.Kind = OperandKind.IntConst; ins.IntVal = 16 + (op - 0xF0); ins.Mnemonic = "PUSHC";
            return ins;
        }
        if (op >= 0xC0 && op <= 0xDF)
        {
            // Stores to variables 0 to 31 use a single byte; higher ids use the 0xE0..0xE3 forms
            // in the switch.
            ins.Kind = OperandKind.ScalarStore; ins.VarId = op - 0xC0; ins.Mnemonic = "STOVAR";
            return ins;
        }
        if (op >= 0xE8 && op <= 0xEF)
        {
            // The string length is the opcode minus 0xE8, so 0xEB is followed by 3 string bytes
            // and has Length 4; 0xE8 gives an empty string with Length 1.
            int len = op - 0xE8;
            ins.Kind = OperandKind.StrConst; ins.StrBytes = Slice(addr + 1, len);
            ins.Length = 1 + len; ins.Mnemonic = "PUSHSTR";
            return ins;
        }

        // These opcodes carry no operands and keep Kind Marker, including PI, ST, TI and TI$.
        string? marker = op switch
        {
            0x11 => "FOR",      0x12 => "FORSTEP",  0x13 => "NEXT",     0x14 => "NEXTVAR",
            0x15 => "CLR",      0x16 => "DATA",     0x17 => "POKE",     0x18 => "SYS",
            0x3A => "SYSEND",   0x1D => "RETURN",   0x1E => "RESTORE",  0x49 => "STOP",
            0x4F => "END",      0x4E => "NEW",      0x56 => "TI$=",     0x58 => "IFRET",
            0x39 => "DEFFNEND", 0x4C => "WAIT",     0x42 => "CMD",      0x48 => "CMDIN",
            0x46 => "GET",      0x4A => "READ$",    0x4B => "READ",     0x61 => "CLOSE",
            0x3B => "PR,",      0x3C => "PR;",      0x3D => "PR;,",     0x3E => "PRCR;",
            0x3F => "PRCR",     0x43 => "PR#CR;",   0x44 => "PR#CR",    0x45 => "PR#;",
            0x40 => "SPC",      0x41 => "TAB",      0x50 => "INPUT",    0x51 => "INPUT.END+",
            0x53 => "INPUT.END", 0x55 => "INPUT.SEP", 0x57 => "INPUT.SEP+",
            0xAA => "PI",       0xAB => "ST",       0xAC => "TI",       0xAF => "TI$",
            _ => null,
        };
        if (marker is not null) { ins.Mnemonic = marker; return ins; }

        switch (op)
        {
            case 0x10:
                // The layout is opcode, dimension count, a little-endian name word, then a
                // big-endian array id, for 6 bytes in all.
                ins.Kind = OperandKind.Dim;
                ins.NDims = B(addr + 1);
                ins.RawName = (ushort)WordLE(addr + 2);
                ins.ArrId = WordBE(addr + 4);
                ins.Length = 6; ins.Mnemonic = "DIM";
                return ins;
            case 0x19:
            case 0x1A:
            case 0x52:
                ins.Kind = OperandKind.Jump;
                // The target is an absolute big-endian address, not an offset.
                ins.TargetAddr = WordBE(addr + 1);
                ins.Length = 3;
                ins.Mnemonic = op == 0x19 ? "GOTO" : op == 0x1A ? "GOSUB" : "IFGOTO";
                return ins;
            case 0x1F:
                ins.Kind = OperandKind.IfNot;
                // The offset is an unsigned byte added to the opcode's own address, so the target
                // can only lie 0 to 255 bytes ahead; at 0x1000 with offset 0x0A the target is
                // 0x100A.
                ins.TargetAddr = addr + B(addr + 1);
                ins.Length = 2; ins.Mnemonic = "IFNOT";
                return ins;
            case 0x1B:
            case 0x1C:
            {
                // The length byte counts the whole instruction, including the opcode and itself. A
                // value of 8 gives 3 targets and Length 8. Values below 2 give no targets and
                // Length 2, and an odd value drops its half word, so 7 gives 2 targets and Length
                // 6.
                int count = Math.Max(0, (B(addr + 1) - 2) / 2);
                var targets = new int[count];
                for (int k = 0; k < count; k++) targets[k] = WordBE(addr + 2 + k * 2);
                ins.Kind = OperandKind.OnJump;
                ins.TargetAddrs = targets;
                ins.Length = 2 + count * 2;
                ins.Mnemonic = op == 0x1B ? "ONGOTO" : "ONGOSUB";
                return ins;
            }
            case 0x37:
                ins.Kind = OperandKind.DefFn;
                // The id is little-endian and the bytes at +3 and +4 are stepped over unread; the
                // skip byte comes from +5.
                ins.FuncId = WordLE(addr + 1);
                ins.SkipLen = B(addr + 5);
                ins.Length = 6; ins.Mnemonic = "DEFFN";
                return ins;
            case 0x38:
                ins.Kind = OperandKind.Call;
                // CALLFN stores its id big-endian while DEFFN stores it little-endian, so a call
                // is matched to its definition by the decoded FuncId, not by the raw bytes.
                ins.FuncId = WordBE(addr + 1);
                ins.Length = 3; ins.Mnemonic = "CALLFN";
                return ins;
            case 0xA0:
                // The address forms take a one-byte key (0xA0) or a little-endian word key (0xA1).
                ins.Kind = OperandKind.ScalarAddr; ins.VarId = B(addr + 1);
                ins.Length = 2; ins.Mnemonic = "PUSHA";
                return ins;
            case 0xA1:
                ins.Kind = OperandKind.ScalarAddr; ins.VarId = WordLE(addr + 1);
                ins.Length = 3; ins.Mnemonic = "PUSHA2";
                return ins;
            case 0xA4:
                ins.Kind = OperandKind.ArrayRef; ins.ArrId = B(addr + 1);
                ins.Length = 2; ins.Mnemonic = "PUSHARR";
                return ins;
            case 0xA5:
                ins.Kind = OperandKind.ArrayRef; ins.ArrId = WordLE(addr + 1);
                ins.Length = 3; ins.Mnemonic = "PUSHARR2";
                return ins;
            case 0xA6:
                // 0xA6 pushes 0 to 255 and 0xA7 pushes a big-endian word, 0 to 65535.
                ins.Kind = OperandKind.IntConst; ins.IntVal = B(addr + 1);
                ins.Length = 2; ins.Mnemonic = "PUSHC";
                return ins;
            case 0xA7:
                ins.Kind = OperandKind.IntConst; ins.IntVal = WordBE(addr + 1);
                ins.Length = 3; ins.Mnemonic = "PUSHC";
                return ins;
            case 0xA8:
                ins.Kind = OperandKind.FloatConst;
                // Both the 5 raw bytes and the converted double are kept.
                ins.FloatBytes = Slice(addr + 1, 5);
                ins.FloatVal = CbmFloat.ToDouble(ins.FloatBytes, 0);
                ins.Length = 6; ins.Mnemonic = "PUSHFLT";
                return ins;
            case 0xE0:
                ins.Kind = OperandKind.ScalarStore; ins.VarId = B(addr + 1);
                ins.Length = 2; ins.Mnemonic = "STOVAR";
                return ins;
            case 0xE1:
                // Variables from 256 on, past the reach of the one-byte 0xE0 form, take a word.
                ins.Kind = OperandKind.ScalarStore; ins.VarId = WordLE(addr + 1);
                ins.Length = 3; ins.Mnemonic = "STOVAR2";
                return ins;
            case 0xE2:
            case 0xE3:
                // These one-byte stores address variables 257 and 258.
                ins.Kind = OperandKind.ScalarStore; ins.VarId = 256 + (op - 0xE1);
                ins.Mnemonic = "STOVAR";
                return ins;
            case 0xE4:
                // Array stores take the same one-byte or little-endian word keys as array refs.
                ins.Kind = OperandKind.ArrayStore; ins.ArrId = B(addr + 1);
                ins.Length = 2; ins.Mnemonic = "STOARRAY";
                return ins;
            case 0xE5:
                ins.Kind = OperandKind.ArrayStore; ins.ArrId = WordLE(addr + 1);
                ins.Length = 3; ins.Mnemonic = "STOARRAY";
                return ins;
            case 0xE7:
            {
                // The length byte allows up to 255 string bytes and the instruction Length is 2
                // plus that; a zero length gives an empty string with Length 2.
                int len = B(addr + 1);
                ins.Kind = OperandKind.StrConst; ins.StrBytes = Slice(addr + 2, len);
                ins.Length = 2 + len; ins.Mnemonic = "PUSHSTR";
                return ins;
            }
            case 0x60:
            case 0x5D:
            case 0x5E:
            case 0x5F:
                ins.Kind = OperandKind.Count;
                // The count byte says how many parameters the statement takes; the parameters
                // themselves are not part of this instruction.
                ins.Count = B(addr + 1);
                ins.Length = 2;
                ins.Mnemonic = op switch { 0x60 => "OPEN", 0x5D => "LOAD", 0x5E => "SAVE", _ => "VERIFY" };
                return ins;
            default:
                // An unknown opcode consumes one byte, so Decode resumes at the very next byte.
                ins.Kind = OperandKind.Unknown;
                ins.Mnemonic = $"???_{op:X2}";
                return ins;
        }
    }

    /// <summary>
    /// The bytes are copied one at a time through B, so the slice follows virtual addresses; a zero
    /// length gives an empty array.
    /// </summary>
    private byte[] Slice(int addr, int len)
    {
        var bytes = new byte[len];
        for (int k = 0; k < len; k++) bytes[k] = B(addr + k);
        return bytes;
    }
}

/// <summary>One p-code instruction at a virtual address with its decoded operands.</summary>
internal sealed class PcodeInstr
{
    public int Addr;            // virtual address of this instruction
    public int Length;          // total bytes consumed (>= 1)
    public byte Op;
    public string Mnemonic = default!;
    /// <summary>
    /// Kind says which nullable fields DecodeOne filled: IntVal for IntConst, FloatVal and
    /// FloatBytes for FloatConst, VarId for scalar kinds, ArrId for Dim and array kinds, TargetAddr
    /// for Jump and IfNot, and TargetAddrs for OnJump; the others stay null.
    /// </summary>
    public OperandKind Kind;
    // Decoded operands
    public long? IntVal;        // integer constants
    public double? FloatVal;
    public byte[]? FloatBytes;  // raw 5-byte float payload
    public byte[]? StrBytes;    // string constant bytes
    public int? VarId;          // scalar key
    public int? ArrId;          // array key
    public int? FuncId;         // DEF FN id
    public int? TargetAddr;     // jump / IF-NOT absolute target
    public int[]? TargetAddrs;  // ON list
    public int? NDims;          // DIM dimension count
    public int? SkipLen;        // DEFFN end-marker skip
    public int? Count;          // OPEN/LOAD/SAVE/VERIFY parameter count
    public ushort? RawName;     // DIM name word
    public string? Name;
    /// <summary>End address (this instruction's successor), handy for control-flow.</summary>
    public int End => Addr + Length;
}

/// <summary>
/// Name tables that DecodeOne uses for function and operator mnemonics.
/// </summary>
internal static class Mnemonics
{
    /// <summary>Names of built-in functions, keyed by BASIC token (p-code op + 148).</summary>
    private static readonly Dictionary<byte, string> FuncNames = new()
    {
        [180] = "SGN",   [181] = "INT",   [182] = "ABS",   [183] = "USR",
        [184] = "FRE",   [185] = "POS",   [186] = "SQR",   [187] = "RND",
        [188] = "LOG",   [189] = "EXP",   [190] = "COS",   [191] = "SIN",
        [192] = "TAN",   [193] = "ATN",   [194] = "PEEK",  [195] = "LEN",
        [196] = "STR$",  [197] = "VAL",   [198] = "ASC",   [199] = "CHR$",
        [200] = "LEFT$", [201] = "RIGHT$",[202] = "MID$",
    };
    /// <summary>
    /// The sum is cast to byte and so wraps modulo 256; any result outside 180..202 returns null.
    /// </summary>
    public static string? Func(byte op) => FuncNames.TryGetValue((byte)(op + 148), out var n) ? n : null;
    /// <summary>
    /// 0x0E is named u- to keep unary minus apart from subtraction at 0x08.
    /// </summary>
    public static string? Operator(byte op) => op switch
    {
        0x01 => ">",  0x02 => "=",   0x03 => ">=",  0x04 => "<",
        0x05 => "<>", 0x06 => "<=",  0x07 => "+",   0x08 => "-",
        0x09 => "*",  0x0A => "/",   0x0B => "^",   0x0C => "AND",
        0x0D => "OR", 0x0E => "u-",  0x0F => "NOT",
        _ => null,
    };
}

/// <summary>
/// DecodeOne starts every instruction as Marker, so any opcode that none of its branches
/// re-classifies keeps that kind.
/// </summary>
internal enum OperandKind
{
    Operator, IntConst, FloatConst, StrConst,
    Func,            // built-in function (mnemonic from name table)
    ScalarValue,     // read scalar (PUSHV 0x80..0x9F)
    ScalarStore,     // write scalar (STOVAR 0xC0..0xDF / 0xE0 nn / 0xE1 nn nn / 0xE2..0xE3)
    ScalarAddr,      // scalar address (0xA0 nn / 0xA1 nn nn)
    ArrayRef,        // push array element ref (PUSHARR n / 0xA4 nn / 0xA5 nn nn)
    ArrayStore,      // store into array    (STOARRAY n / 0xE4 nn / 0xE5 nn nn)
    Dim,             // 0x10 ndims <name:2 LE> <id:2 BE>
    Call,            // 0x38 <id:2 BE>
    DefFn,           // 0x37 <id:2 LE> <2 bytes> <skip>
    Jump,            // 0x19 / 0x1A / 0x52 <target:2 BE>
    IfNot,           // 0x1F off        (target = addr + off)
    OnJump,          // 0x1B/0x1C length byte, then the targets
    StrArrStore,
    Count,           // counted statement: OPEN/LOAD/SAVE/VERIFY
    Marker,          // single-byte statement marker
    Unknown
}
