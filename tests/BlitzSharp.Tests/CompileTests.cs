using BlitzSharp.Decompiler;
using Xunit;

namespace BlitzSharp.Tests;

public class CompileTests
{
    [Fact]
    public void CompileJobWritesTheImageAndPrintsTheListing()
    {
        string src = Basic.Temp("job.prg"), dst = Basic.Temp("job.out.prg");
        File.WriteAllBytes(src, Basic.Prg("10 A=5"));
        // Basic.Temp reuses one folder across runs, so deleting the output first means the later
        // read proves this run wrote it.
        File.Delete(dst);

        var (code, output, _) = Basic.Start(src, dst);

        Assert.Equal(0, code);
        Assert.Contains("   10: ( ", output);
        Assert.EndsWith("0 errors, 0 warnings\n", output.ReplaceLineEndings("\n"));
        byte[] image = File.ReadAllBytes(dst);
        byte[] rtlib = Blitz.LoadEmbeddedRtlib();
        Assert.Equal(rtlib, image[..rtlib.Length]);
        // Header after the runtime: no arrays, so the array info is just its end byte, the DATA
        // section just its end byte; the code is CLR, A=5 and END; one 7-byte variable.
        int h = Basic.HeaderAddr, prog = h + 12 + 2;
        // The 4-byte code puts the variable table at prog+4, and its one 7-byte entry ends at
        // prog+11. The empty array table starts at that same address.
        int[] expected = { prog + 4, prog + 11, prog + 11, h + 12, h + 13, prog };
        Assert.Equal(expected, Enumerable.Range(0, 6).Select(k => Basic.Word(image, h + 2 * k)));
        // CLR, then PUSHSTR-free A=5 as the one-byte constant 5 (B5) and STOVAR A (C0), then END.
        Assert.Equal(new byte[] { 0x15, 0xB5, 0xC0, 0x4F }, Enumerable.Range(prog, 4).Select(a => Basic.At(image, a)));
        // The entry begins with its name word low byte first, and that byte is the letter of a
        // float scalar.
        Assert.Equal((byte)'A', Basic.At(image, prog + 4));
    }

    [Fact]
    public void StartWritesNoImageOnErrorsAndReportsAnUnreadableInput()
    {
        string src = Basic.Temp("bad.prg"), dst = Basic.Temp("bad.out.prg");
        // GOTO 99 names a line that does not exist, which is an error, so no image may appear.
        File.WriteAllBytes(src, Basic.Prg("10 GOTO 99"));
        File.Delete(dst);

        Assert.Equal(1, Basic.Start(src, dst).Code);
        Assert.False(File.Exists(dst));

        // The missing input throws from File.ReadAllBytes before anything is printed, and its
        // message carries the path.
        var (code, output, error) = Basic.Start(Basic.Temp("missing.prg"), dst);
        Assert.Equal(1, code);
        Assert.Equal("", output);
        Assert.Contains("missing.prg", error);
    }

    [Theory]
    [InlineData("10 A=5\n20 A=(", "Syntax error in line    20")]
    [InlineData("10 PRINT A\n20 GOTO 30", "Undef'd statement error in line    20")]
    [InlineData("10 A$=5", "TYpe mismatch error in line    10")]
    [InlineData("10 LIST", "Illegal command error in line    10")]
    [InlineData("10 Q=FNA(1)", "Undefined function error in line    10")]
    public void AnErrorLineIsCountedAndNamedAndLeavesNoImage(string source, string message)
    {
        BlitzResult r = Basic.Run(source);
        // Each source has exactly one bad line, and the message gives that line's number padded to
        // five characters.
        Assert.Equal(1, r.Errors);
        Assert.Contains(message, r.Listing);
        Assert.Null(r.Program);
    }

    [Theory]
    [InlineData("10 A(1)=1\n20 A(1,2)=2", "array dimensions changed")]
    [InlineData("10 A(1)=1\n20 DIM A(3,3)", "array redimensioned")]
    public void AnArrayUsedWithOtherDimensionsCountsAWarning(string source, string message)
    {
        BlitzResult r = Basic.Run(source);
        // Changing an array's dimension count is only a warning, so an image is still produced.
        Assert.Equal(0, r.Errors);
        Assert.Equal(1, r.Warnings);
        Assert.Contains("Warning : " + message, r.Listing);
        Assert.NotNull(r.Program);
    }

    [Theory]
    [InlineData("{0}(1)=1", 61)]   // arrays from 59 on: a first use must take the same id in both passes
    [InlineData("{0}=1", 265)]     // variables from 256 on are stored with a word id
    public void ManyArraysOrVariablesGiveAnImageThatDecompilesAndCompilesBack(string use, int count)
    {
        // The first 26 names are the letters A to Z, and later ones are a letter and a digit. For
        // example, k=26 gives A0, k=36 gives B0 and k=264 gives X8.
        var uses = Enumerable.Range(0, count).Select(k => string.Format(use, k < 26 ? $"{(char)('A' + k)}" : $"{(char)('A' + (k - 26) / 10)}{(k - 26) % 10}"));
        byte[] image = Basic.Compile("10 GOTO 30\n" + string.Join("\n", uses.Chunk(30).Select((c, n) => $"{20 + n} " + string.Join(":", c))) + "\n30 PRINT");
        Assert.Equal(image, new Blitz(BlitzDecompiler.Decompile(image).Prg, false).Run().Program);
    }

    [Fact]
    public void RemFiMakesAFloatScalarAnInteger()
    {
        byte[] image = Basic.Compile("10 REM **FI A,B\n20 A=1:B=2:C=3");
        // Header word 0 is the variable table start. Each expected word is a letter with flags, so
        // 0x80C1 is 'A' (0x41) with 0x8080 set.
        int vartab = Basic.Word(image, Basic.HeaderAddr);
        // A% and B% carry bits 0x8080 in their names; C stays a float.
        Assert.Equal(new[] { 0x80C1, 0x80C2, 0x0043 }, new[] { 0, 7, 14 }.Select(k => Basic.Word(image, vartab + k)));
    }

    [Fact]
    public void SkipZeroPutsTheArrayInfoAt4000()
    {
        // B is used without a DIM, so the array-info section holds a DIM for it.
        BlitzResult r = Basic.Run("10 B(2)=1", skip0: true);
        // Header word 3, at byte offset 6, is the array-info start.
        int info = Basic.Word(r.Program!, Basic.HeaderAddr + 6);
        Assert.Equal(0x4000, info);
        // One array: the count entry, then B( ) given one dimension of 10 (PUSHC 10, DIM) and id 7.
        byte[] expected = { 0xB0, 0x10, 0x01, 0xDA, 0xAA, 0x00, 0x00, 0xBA, 0x10, 0x01, 0x42, 0x00, 0x00, 0x07, 0x16 };
        Assert.Equal(expected, Enumerable.Range(info, expected.Length).Select(a => Basic.At(r.Program!, a)));
    }

    /// <summary>
    /// 5 and 20 each take one byte. 200 takes A6 and one byte (C8), and 300 takes A7 and a word
    /// high byte first (01 2C). 40000, beyond 32767, becomes a float like 1.5: A8 and five bytes,
    /// where 81 40 00 00 00 is exponent 1 over the bias and mantissa binary 1.1 with its leading
    /// bit cleared as the sign.
    /// </summary>
    [Theory]
    [InlineData("5", new byte[] { 0xB5 })]
    [InlineData("20", new byte[] { 0xF4 })]
    [InlineData("200", new byte[] { 0xA6, 0xC8 })]
    [InlineData("300", new byte[] { 0xA7, 0x01, 0x2C })]
    [InlineData("1.5", new byte[] { 0xA8, 0x81, 0x40, 0x00, 0x00, 0x00 })]
    [InlineData("40000", new byte[] { 0xA8, 0x90, 0x1C, 0x40, 0x00, 0x00 })]
    [InlineData("1.5E-3", new byte[] { 0xA8, 0x77, 0x44, 0x9B, 0xA5, 0xE3 })]
    public void ConstantsTakeTheirShortestForm(string constant, byte[] expected)
    {
        byte[] image = Basic.Compile("10 A=" + constant);
        // Word 5 is the p-code start; its first byte is CLR, so the constant's bytes begin at
        // prog+1.
        int prog = Basic.Word(image, Basic.HeaderAddr + 10);
        Assert.Equal(expected, Enumerable.Range(prog + 1, expected.Length).Select(a => Basic.At(image, a)));
    }
}
