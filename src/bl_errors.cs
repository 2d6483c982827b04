/*
 * Integer code tables in static classes: numbered error codes, warning codes, literal kinds and
 * expression kinds.
 */
namespace BlitzSharp;

/// <summary>Error codes (1-based) and warning codes.</summary>
internal static class E
{
    /// <summary>
    /// Error codes run from 1 to 16 with no gaps, so zero is not an error code.
    /// </summary>
    public const int SYNTAX=1,LINENUM=2,FLTEXP=3,EXPECTED=4,NUMFMT=5,FNNOTDEF=6,VAREXP=7,TYPEMISMATCH=8,
        OVERFLOW=9,FORMTOOCPLX=10,ILLASSIGN=11,ILLCMD=12,UNDEFSTT=13,FIOVF=14,UNKNOWN=15,MEMFULL=16;
    /// <summary>
    /// Warning codes restart at 1 and overlap error values, so a bare number doesn't say which
    /// table it belongs to.
    /// </summary>
    public const int W_DIMCHANGED=1,W_REDIM=2;
}

/// <summary>Literal types.</summary>
internal static class N { public const int NONUM=0,INT=1,FLT=2; }

/// <summary>Expression types.</summary>
internal static class T { public const int FLT=1,STR=2,INT=3,NUM=4; }
