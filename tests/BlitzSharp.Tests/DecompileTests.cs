using BlitzSharp.Decompiler;
using Xunit;

namespace BlitzSharp.Tests;

public class DecompileTests
{
    [Fact]
    public void DecompileJobGivesBasicThatCompilesToTheSameImage()
    {
        string src = Basic.Temp("dec.prg"), dst = Basic.Temp("dec.out.prg");
        byte[] image = Basic.Compile("10 N%=3:A$=\"HI\"\n20 FOR I=1 TO N%:PRINT A$;I:NEXT\n30 IF N%>2 THEN 10");
        File.WriteAllBytes(src, image);

        var (code, output, _) = Basic.Start("/D", src, dst);

        Assert.Equal(0, code);
        // All three source lines come back as one line on standard output.
        Assert.Equal("10 N%=3:A$=\"HI\":FOR I=1 TO N%:PRINT A$;I:NEXT:IF N%>2 THEN 10\n", output);
        // The written PRG, not just the text, must compile back byte for byte.
        Assert.Equal(image, new Blitz(File.ReadAllBytes(dst), false).Run().Program);
    }

    /// <summary>
    /// RUN comes back as CLR:GOTO the first line, and READ A$,B as two READs. 40000 comes back as
    /// 4E4 and 1.5E-3 as .0015, the shorter texts CbmFloat.FormatExact finds for the same float
    /// bytes.
    /// </summary>
    [Theory]
    [InlineData("10 A=1\n20 FOR I=A TO 9 STEP 2:NEXT I", "10 A=1:FOR I=A TO 9 STEP 2:NEXT I")]
    [InlineData("10 IF A THEN PRINT \"T\":B=1\n20 C=2", "10 IF A THEN PRINT \"T\":B=1\n20 C=2")]
    [InlineData("10 IF NOT A=1 AND B<>2 OR C>=3 THEN 10", "10 IF ((NOT (A=1)) AND (B<>2)) OR (C>=3) THEN 10")]
    [InlineData("10 ON A GOSUB 30,40\n20 END\n30 RETURN\n40 RETURN", "10 ON A GOSUB 20,30:END\n20 RETURN\n30 RETURN")]
    [InlineData("10 DEF FNA(X)=X*2+1:Y=FNA(3)", "10 DEF FNA(X)=(X*2)+1:Y=FNA(3)")]
    [InlineData("10 OPEN 1,8,2,\"F\":PRINT#1,\"A\";B:INPUT#1,C$:GET#1,D$:CLOSE 1",
        "10 OPEN 1,8,2,\"F\":PRINT# 1,\"A\";B:INPUT# 1,C$:GET #1,D$:CLOSE 1")]
    [InlineData("10 READ A$,B\n20 DATA HI,42\n30 PRINT A$", "10 READ A$:READ B:PRINT A$\n20 DATA HI,42")]
    [InlineData("10 PRINT \"A\";\n20 PRINT \"B\":GOTO 20", "10 PRINT \"A\";\n20 PRINT \"B\":GOTO 20")]
    [InlineData("10 A=1.1:B=40000:C=1.5E-3:D=1.5E-7", "10 A=1.1:B=4E4:C=.0015:D=1.5E-7")]
    [InlineData("10 GOSUB 30:PRINT FNA(3):END\n30 DEF FNA(X)=X*2:RETURN", "10 GOSUB 20:PRINT FNA(3):END\n20 DEF FNA(X)=X*2:RETURN")]
    [InlineData("10 IF A THEN 40000\n20 GOSUB 63999:GOTO 10\n40000 PRINT 1\n63999 RETURN", "10 IF A THEN 20:GOSUB 30:GOTO 10\n20 PRINT 1\n30 RETURN")]
    [InlineData("10 DIM B(3):POKE 53280,0:WAIT 198,1:SYS 49152:TI$=\"000000\":T=TI+ST+{PI}:CMD 4:RESTORE:CLR:STOP:NEW\n" +
        "20 LOAD \"P\",8:SAVE \"P\",8:VERIFY \"P\",8:GET A$:INPUT B(1):READ C$(2):GOSUB 30:RUN\n30 RETURN",
        "10 DIM B(3):POKE 53280,0:WAIT 198,1:SYS 49152:TI$=\"000000\":T=(TI+ST)+{PI}:CMD 4:RESTORE:CLR:STOP:NEW:" +
        "LOAD \"P\",8:SAVE \"P\",8:VERIFY \"P\",8:GET A$:INPUT B(1):READ C$(2):GOSUB 20:CLR:GOTO 10\n20 RETURN")]
    public void EachStatementKindIsLiftedAndCompilesBackToTheSameBytes(string source, string text)
    {
        byte[] image = Basic.Compile(source);
        DecompiledProgram d = BlitzDecompiler.Decompile(image);
        Assert.Equal(text + "\n", d.Text);
        Assert.Equal(image, new Blitz(d.Prg, false).Run().Program);
    }

    [Fact]
    public void AFileThatIsNotACompiledImageIsRejected()
    {
        byte[] image = Basic.Compile("10 A=5");
        // A plain tokenized PRG and a truncated image are both refused as images.
        Assert.Throws<BlitzDecompileException>(() => BlitzDecompiler.Decompile(Basic.Prg("10 A=5")));
        Assert.Throws<BlitzDecompileException>(() => BlitzDecompiler.Decompile(image[..(image.Length - 8)]));

        string src = Basic.Temp("plain.prg");
        File.WriteAllBytes(src, Basic.Prg("10 A=5"));
        // On the command line the refusal is exit code 1 with the message on standard error.
        var (code, _, error) = Basic.Start("/D", src, Basic.Temp("plain.out.prg"));
        Assert.Equal(1, code);
        Assert.Contains("not a compiled image", error);
    }
}
