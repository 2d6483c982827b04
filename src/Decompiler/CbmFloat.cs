using System;
using System.Globalization;

namespace BlitzSharp.Decompiler;

/// <summary>The 5-byte float of a PUSHFLT constant, as Blitz.MakeCBMFloat writes it.</summary>
internal static class CbmFloat
{
    /// <summary>
    /// Byte 0 is the exponent biased by 128 (0 for zero); bytes 1 to 4 the mantissa, high byte
    /// first, whose top bit holds the sign in place of the leading 1: 81 00 00 00 00 is 1.0.
    /// </summary>
    public static double ToDouble(byte[] b, int offset)
    {
        int exp = b[offset];
        if (exp == 0) return 0;
        uint m = (uint)((b[offset + 1] | 0x80) << 24 | b[offset + 2] << 16 | b[offset + 3] << 8 | b[offset + 4]);
        double v = Math.ScaleB(m, exp - 160);
        return (b[offset + 1] & 0x80) != 0 ? -v : v;
    }

    /// <summary>The compiler's own conversion, so the text is checked against what it really writes.</summary>
    private static readonly Blitz Compiler = new(Array.Empty<byte>(), false);

    /// <summary>
    /// The shortest decimal text that the compiler reads back as a float constant with these five
    /// bytes: the fewest significant digits that do, written plain or with an exponent, whichever
    /// is shorter. Text that the compiler would read as an integer constant (whole, up to 32767)
    /// does not qualify.
    /// </summary>
    public static string FormatExact(double value, byte[] bytes)
    {
        var enc = new byte[5];
        for (int p = 1; p <= 17; p++)
        {
            string s = Shortest(value.ToString("E" + (p - 1), CultureInfo.InvariantCulture));
            double v = double.Parse(s, CultureInfo.InvariantCulture);
            int iv = (int)v;
            if (iv <= 32767 && iv == v) continue;
            try { Compiler.MakeCBMFloat(v, enc); }
            catch (LineException) { continue; }   // out of the float's range
            if (enc.AsSpan().SequenceEqual(bytes)) return s;
        }
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>"1.500E+003" gives 1500, "1.5E-007" 1.5E-7, "5.0E-001" .5.</summary>
    private static string Shortest(string sci)
    {
        string sign = sci.StartsWith('-') ? "-" : "";
        int ei = sci.IndexOf('E');
        string digits = sci[sign.Length..ei].Replace(".", "").TrimEnd('0');
        if (digits.Length == 0) digits = "0";
        int exp = int.Parse(sci[(ei + 1)..], CultureInfo.InvariantCulture);
        string plain = exp < 0 ? "." + new string('0', -exp - 1) + digits
            : digits.Length <= exp + 1 ? digits + new string('0', exp + 1 - digits.Length)
            : digits[..(exp + 1)] + "." + digits[(exp + 1)..];
        string withExp = digits[..1] + (digits.Length > 1 ? "." + digits[1..] : "") + "E" + exp;
        return sign + (withExp.Length < plain.Length ? withExp : plain);
    }
}
