using System;
using System.Collections.Generic;
using System.Text;

namespace BlitzSharp.Decompiler;

/// <summary>Writes one BASIC line twice over: as the tokenized bytes of the PRG and as text.
/// A token is its byte in the PRG and its name in the text; a line reference is resolved at Render.</summary>
internal sealed class BasOut
{
    private readonly List<(byte[] Bytes, string Text, int? Ref)> _items = new();
    /// <summary>The characters by which the text of Raw items is longer than their bytes.</summary>
    public int TextExtra { get; private set; }
    public void Text(string s) => _items.Add((Encoding.ASCII.GetBytes(s), s, null));
    public void Token(byte tok, string name) => _items.Add((new[] { tok }, name, null));
    public void Space() => Text(" ");
    public void LineRef(int addr) => _items.Add((Array.Empty<byte>(), "", addr));
    /// <summary>
    /// Bytes that go to the PRG as they are, shown as text; quotes 2 puts quotes around both.
    /// </summary>
    public void Raw(byte[] bytes, string text, int quotes)
    {
        TextExtra += text.Length - bytes.Length;
        if (quotes == 2) { bytes = [(byte)'"', .. bytes, (byte)'"']; text = "\"" + text + "\""; }
        _items.Add((bytes, text, null));
    }
    public (byte[] Bytes, string Text) Render(Func<int, int> lineOf)
    {
        var bytes = new List<byte>(); var text = new StringBuilder();
        foreach (var (b, t, r) in _items)
        {
            if (r is int addr) { string ln = lineOf(addr).ToString(); bytes.AddRange(Encoding.ASCII.GetBytes(ln)); text.Append(ln); }
            else { bytes.AddRange(b); text.Append(t); }
        }
        return (bytes.ToArray(), text.ToString());
    }
}

internal static class Tok
{
    /// <summary>Writes the V2 token or tokens of p-code operators 1 to 13; AND and OR get a space
    /// on each side so they stay apart from the names around them.</summary>
    public static void BinOp(BasOut o, byte op)
    {
        switch (op)
        {
            case BL.GTR: o.Token(V2.GTR, ">"); break;
            case BL.EQL: o.Token(V2.EQL, "="); break;
            case BL.GEQ: o.Token(V2.GTR, ">"); o.Token(V2.EQL, "="); break;
            case BL.LSS: o.Token(V2.LSS, "<"); break;
            case BL.NEQ: o.Token(V2.LSS, "<"); o.Token(V2.GTR, ">"); break;
            case BL.LEQ: o.Token(V2.LSS, "<"); o.Token(V2.EQL, "="); break;
            case BL.ADD: o.Token(V2.ADD, "+"); break;
            case BL.SUB: o.Token(V2.SUB, "-"); break;
            case BL.MUL: o.Token(V2.MUL, "*"); break;
            case BL.DIV: o.Token(V2.DIV, "/"); break;
            case BL.EXPN: o.Token(V2.EXPN, "^"); break;
            case BL.AND: o.Space(); o.Token(V2.AND, "AND"); o.Space(); break;
            case BL.OR: o.Space(); o.Token(V2.OR, "OR"); o.Space(); break;
        }
    }
}

internal static class Petscii
{
    /// <summary>
    /// The text of a DATA item or string constant. Bytes $20 to $5D are shown as they are, but for
    /// the quote and the pound sign ($5C); any other byte is shown in the form {$93}.
    /// </summary>
    public static string DataItem(byte[] bytes)
    {
        var sb = new StringBuilder();
        foreach (byte b in bytes)
        {
            if (b >= 0x20 && b <= 0x5d && b != 0x22 && b != 0x5c) sb.Append((char)b);
            else sb.Append("{$").Append(b.ToString("X2")).Append('}');
        }
        return sb.ToString();
    }
    /// <summary>A DATA item holding a comma or colon needs quotes.</summary>
    public static bool DataNeedsQuotes(byte[] bytes) => bytes.Contains((byte)',') || bytes.Contains((byte)':');
}
