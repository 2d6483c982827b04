using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // the start's tests redirect the console

namespace BlitzSharp.Tests;

/// <summary>
/// Test helpers: a tokenized BASIC V2 PRG at $0801 built from lines of text as the C64 editor
/// stores them (keywords become V2 tokens outside quotes, REM and DATA; {PI} is V2.PI), and runs
/// of the compiler and of the program's start.
/// </summary>
internal static class Basic
{
    private static readonly string[] Keywords =
    {
        "END", "FOR", "NEXT", "DATA", "INPUT#", "INPUT", "DIM", "READ", "LET", "GOTO", "RUN", "IF", "RESTORE",
        "GOSUB", "RETURN", "REM", "STOP", "ON", "WAIT", "LOAD", "SAVE", "VERIFY", "DEF", "POKE", "PRINT#", "PRINT",
        "CONT", "LIST", "CLR", "CMD", "SYS", "OPEN", "CLOSE", "GET", "NEW", "TAB(", "TO", "FN", "SPC(", "THEN",
        "NOT", "STEP", "+", "-", "*", "/", "^", "AND", "OR", ">", "=", "<", "SGN", "INT", "ABS", "USR", "FRE",
        "POS", "SQR", "RND", "LOG", "EXP", "COS", "SIN", "TAN", "ATN", "PEEK", "LEN", "STR$", "VAL", "ASC",
        "CHR$", "LEFT$", "RIGHT$", "MID$",
    };

    /// <summary>Lines such as "10 PRINT A", separated by newlines.</summary>
    public static byte[] Prg(string source)
    {
        var prg = new List<byte> { 0x01, 0x08 };
        int addr = 0x0801;
        foreach (string line in source.Split('\n'))
        {
            int sp = line.IndexOf(' ');
            int num = int.Parse(line[..sp]);
            byte[] body = Tokenize(line[(sp + 1)..]);
            addr += 4 + body.Length + 1;
            prg.AddRange(new[] { (byte)addr, (byte)(addr >> 8), (byte)num, (byte)(num >> 8) });
            prg.AddRange(body);
            prg.Add(0);
        }
        prg.AddRange(new byte[] { 0, 0 });
        return prg.ToArray();
    }

    private static byte[] Tokenize(string s)
    {
        var o = new List<byte>();
        bool quote = false, rem = false, data = false;
        for (int i = 0; i < s.Length;)
        {
            if (s[i] == '"') quote = !quote;
            if (s[i] == ':' && !quote) data = false;
            int k = quote || rem || data ? -1 : Array.FindIndex(Keywords, w => string.CompareOrdinal(s, i, w, 0, w.Length) == 0);
            if (k >= 0)
            {
                o.Add((byte)(V2.END + k));
                i += Keywords[k].Length;
                rem |= V2.END + k == V2.REM;
                data |= V2.END + k == V2.DATA;
            }
            else if (!(quote || rem || data) && string.CompareOrdinal(s, i, "{PI}", 0, 4) == 0) { o.Add(V2.PI); i += 4; }
            else o.Add((byte)s[i++]);
        }
        return o.ToArray();
    }

    public static BlitzResult Run(string source, bool skip0 = false) => new Blitz(Prg(source), skip0).Run();

    /// <summary>Compiles a program that must have no errors, giving its image.</summary>
    public static byte[] Compile(string source)
    {
        BlitzResult r = Run(source);
        Assert.True(r.Errors == 0, r.Listing);
        return r.Program!;
    }

    /// <summary>The address of the header: the runtime starts at $0801 less its 2-byte load address.</summary>
    public static int HeaderAddr => 0x0801 + Blitz.LoadEmbeddedRtlib().Length - 2;

    /// <summary>The image's byte at a C64 address; the image starts at $07FF.</summary>
    public static byte At(byte[] image, int addr) => image[addr - 0x07FF];

    public static int Word(byte[] image, int addr) => At(image, addr) | At(image, addr + 1) << 8;

    /// <summary>Runs the program's start, giving its exit code, standard output and standard error.</summary>
    public static (int Code, string Out, string Err) Start(params string[] args)
    {
        TextWriter oldOut = Console.Out, oldErr = Console.Error;
        var o = new StringWriter();
        var e = new StringWriter();
        Console.SetOut(o);
        Console.SetError(e);
        try { return (Program.Main(args), o.ToString(), e.ToString()); }
        finally { Console.SetOut(oldOut); Console.SetError(oldErr); }
    }

    /// <summary>A file in one folder that each run of the tests reuses.</summary>
    public static string Temp(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "blitzsharp-tests")).FullName, name);
}
