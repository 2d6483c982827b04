/*
 * Tests the /Fdis disassembly. Each line holds the address, the instruction's bytes in a
 * 17-character column, the mnemonic in a 10-character column and the decoded operand. An image
 * that Structurer refuses still disassembles.
 */
using BlitzSharp.Decompiler;
using Xunit;

namespace BlitzSharp.Tests;

public class DisassemblyTests
{
    [Fact]
    public void DisassemblyShowsEachInstructionAtItsAddress()
    {
        string src = Basic.Temp("dis.prg");
        byte[] image = Basic.Compile("10 A$=\"HI\":GOTO 20\n20 DIM B(3)");
        File.WriteAllBytes(src, image);
        int prog = Basic.Word(image, Basic.HeaderAddr + 10), line20 = prog + 8;

        var (code, output, _) = Basic.Start("/Fdis", src);

        Assert.Equal(0, code);
        string[] lines = output.ReplaceLineEndings("\n").Split('\n');
        Assert.Equal("ARRAY INFO", lines[0]);
        Assert.Contains("PCODE", lines);
        Assert.Contains($"${prog:X4}  15                CLR", lines);
        Assert.Contains($"${prog + 1:X4}  EA 48 49          PUSHSTR    \"HI\"", lines);
        Assert.Contains($"${prog + 4:X4}  C0                STOVAR     A$", lines);
        // GOTO's target address is stored high byte first.
        Assert.Contains($"${prog + 5:X4}  19 {line20 >> 8:X2} {line20 & 0xFF:X2}          GOTO       ${line20:X4}", lines);
        Assert.Contains($"${line20 + 1:X4}  10 01 42 00 00 07 DIM        B 1 dims, id 7", lines);
    }

    [Fact]
    public void AnImageThatStructurerRejectsStillDisassembles()
    {
        byte[] image = Basic.Compile("10 A=5");
        int prog = Basic.Word(image, Basic.HeaderAddr + 10);
        image[prog + 1 - 0x07FF] = 0x5C;   // PUSHC 5 becomes an opcode that nothing lifts

        Assert.Throws<BlitzDecompileException>(() => BlitzDecompiler.Decompile(image));
        string text = BlitzDecompiler.Disassemble(image);
        // An unknown opcode shows as ???_ with its hex, and decoding goes on at the next byte, so
        // STOVAR A still follows.
        Assert.Contains($"${prog + 1:X4}  5C                ???_5C", text);
        Assert.Contains($"${prog + 2:X4}  C0                STOVAR     A", text);
    }
}
