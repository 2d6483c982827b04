namespace BlitzSharp.Decompiler;

/// <summary>Output of decompilation: the rebuilt PRG bytes plus the
/// reconstructed source text.</summary>
internal sealed class DecompiledProgram
{
    /// <summary>The reassembled PRG.</summary>
    public byte[] Prg = default!;
    /// <summary>The reconstructed source text.</summary>
    public string Text = default!;
}
