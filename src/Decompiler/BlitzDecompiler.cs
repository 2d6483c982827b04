using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BlitzSharp.Decompiler;

/// <summary>Entry points: a compiled image back to BASIC V2, and its p-code disassembly.</summary>
internal static class BlitzDecompiler
{
    /// <summary>
    /// A name as BASIC writes it, the inverse of Blitz.ReadVarname and VarMakefunc: bits 0x8080
    /// make AB%, 0x8000 AB$, 0x0080 FNAB, none AB. The second letter is 0 in a one-letter name.
    /// </summary>
    public static string DecodeName(ushort name)
    {
        string letters = ((char)(name & 0x7f)).ToString();
        if ((name >> 8 & 0x7f) != 0) letters += (char)(name >> 8 & 0x7f);
        return (name & 0x8080) switch { 0x8080 => letters + "%", 0x8000 => letters + "$", 0x0080 => "FN" + letters, _ => letters };
    }

    public static DecompiledProgram Decompile(byte[] image)
    {
        var (img, arrayInit, code) = Decode(image);
        return new Structurer(img, code, arrayInit).Build();
    }

    /// <summary>
    /// The p-code of the array-info section and of the program, one instruction a line: address,
    /// bytes, mnemonic and decoded operand. It does not go through Structurer, so it also shows
    /// an image that Structurer rejects.
    /// </summary>
    public static string Disassemble(byte[] image)
    {
        var (img, arrayInit, code) = Decode(image);
        var arr = new ArrayMap(arrayInit.Concat(code));
        var sb = new StringBuilder();
        foreach (var (title, list) in new[] { ("ARRAY INFO", arrayInit), ("PCODE", code) })
        {
            sb.Append(title).Append('\n');
            foreach (var ins in list)
            {
                string hex = string.Join(" ", Enumerable.Range(ins.Addr, ins.Length).Select(a => img.ByteAt(a).ToString("X2")));
                sb.Append($"${ins.Addr:X4}  {hex,-17} {ins.Mnemonic,-10} {Operand(img, arr, ins)}".TrimEnd()).Append('\n');
            }
        }
        return sb.ToString();
    }

    /// <summary>The array-info section runs up to the DATA section, the code up to the variable table.</summary>
    private static (BlitzImage, List<PcodeInstr>, List<PcodeInstr>) Decode(byte[] image)
    {
        var img = new BlitzImage(image);
        var dec = new PcodeDecoder(img);
        return (img, dec.Decode(img.ArrayInfoStart, img.DataStart), dec.Decode(img.ProgStart, img.VartabStart));
    }

    private static string Operand(BlitzImage img, ArrayMap arr, PcodeInstr ins)
    {
        return ins.Kind switch
        {
            OperandKind.IntConst => ins.IntVal!.Value.ToString(),
            OperandKind.FloatConst => CbmFloat.FormatExact(ins.FloatVal!.Value, ins.FloatBytes!),
            OperandKind.StrConst => "\"" + Petscii.DataItem(ins.StrBytes!) + "\"",
            OperandKind.ScalarValue or OperandKind.ScalarAddr or OperandKind.ScalarStore => img.VarName(ins.VarId!.Value),
            OperandKind.ArrayRef or OperandKind.ArrayStore => arr.Name(ins.ArrId!.Value),
            OperandKind.Dim => $"{DecodeName(ins.RawName!.Value)} {ins.NDims} dims, id {ins.ArrId}",
            OperandKind.Call => img.VarName((ins.FuncId!.Value - 2) / 7),
            OperandKind.DefFn => $"{img.VarName((ins.FuncId!.Value - 2) / 7)} skip {ins.SkipLen}",
            OperandKind.Jump or OperandKind.IfNot => $"${ins.TargetAddr:X4}",
            OperandKind.OnJump => string.Join(",", ins.TargetAddrs!.Select(a => $"${a:X4}")),
            OperandKind.Count => $"{ins.Count} args",
            _ => "",
        };
    }
}
