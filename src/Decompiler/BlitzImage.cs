using System;
using System.Collections.Generic;

namespace BlitzSharp.Decompiler;

internal sealed class BlitzDecompileException : Exception
{
    public BlitzDecompileException(string message) : base(message) { }
}

/// <summary>A compiled image: the runtime, then the six-word header that Blitz.Compile writes
/// (Vartab start, Vartab end, Arraytab start, Array info, Data start, Pcode start), the array-info
/// section, the DATA section, the p-code and the variable table.</summary>
internal sealed class BlitzImage
{
    public readonly byte[] File;
    private readonly int _load;
    public readonly int VartabStart, VartabEnd, ArrayInfoStart, DataStart, ProgStart;
    /// <summary>The 2-byte names of the 7-byte vartab entries, in id order.</summary>
    public readonly ushort[] VarNames;

    public BlitzImage(byte[] file)
    {
        File = file;
        _load = file.Length >= 2 ? file[0] | file[1] << 8 : 0;
        // The header follows the runtime, which Blitz.LoadRtlib places at $0801 less its own
        // 2-byte load address.
        int hdr = 0x0801 + Blitz.LoadEmbeddedRtlib().Length - 2;
        int Word(int k) => ByteAt(hdr + 2 * k) | ByteAt(hdr + 2 * k + 1) << 8;
        VartabStart = Word(0); VartabEnd = Word(1); ArrayInfoStart = Word(3); DataStart = Word(4); ProgStart = Word(5);
        int fileEnd = _load + file.Length - 2;
        if (!(hdr + 12 <= ArrayInfoStart && ArrayInfoStart < DataStart && DataStart < ProgStart && ProgStart < VartabStart
              && VartabStart <= VartabEnd && VartabEnd <= Word(2) && Word(2) <= fileEnd))
            throw new BlitzDecompileException("not a compiled image: the header's pointers are not in order inside the file");
        VarNames = new ushort[(VartabEnd - VartabStart) / 7];
        for (int k = 0; k < VarNames.Length; k++) VarNames[k] = (ushort)(ByteAt(VartabStart + 7 * k) | ByteAt(VartabStart + 7 * k + 1) << 8);
    }

    /// <summary>File offset of a virtual address; the first two bytes of the file hold the load address.</summary>
    public int Off(int addr) => addr - _load + 2;
    /// <summary>Byte at a virtual address; 0 outside the file.</summary>
    public byte ByteAt(int addr) { int off = Off(addr); return off < 0 || off >= File.Length ? (byte)0 : File[off]; }
    /// <summary>The name of variable id as BASIC writes it; an id outside the table gets a made-up name such as V12.</summary>
    public string VarName(int id) => id >= 0 && id < VarNames.Length ? BlitzDecompiler.DecodeName(VarNames[id]) : $"V{id}";
}

/// <summary>Array names and dimension counts by array id, from the DIM instructions: those of the
/// code and those of the array-info section, which DIMs every array the code uses without a DIM.</summary>
internal sealed class ArrayMap
{
    private readonly Dictionary<int, (ushort Name, int NDims)> _map = new();
    public ArrayMap(IEnumerable<PcodeInstr> code)
    {
        foreach (var ins in code)
            if (ins.Kind == OperandKind.Dim) _map.TryAdd(ins.ArrId!.Value, (ins.RawName!.Value, ins.NDims!.Value));
    }
    public bool TryName(int id, out ushort name, out int nDims)
    {
        bool found = _map.TryGetValue(id, out var a);
        name = a.Name; nDims = a.NDims;
        return found;
    }
    /// <summary>The name of array id as BASIC writes it; an unknown id gets a made-up name such as A9.</summary>
    public string Name(int id) => TryName(id, out ushort name, out _) ? BlitzDecompiler.DecodeName(name) : $"A{id}";
}
