namespace BlitzSharp;

// Compiled-token codes for the BASIC v2 interpreter.
//
// All members are byte-valued.
internal static class V2
{
    // ---- Control / stream statements: 0x80–0xA9 ----
    /// <summary>
    /// Codes run contiguously from END at 128 (0x80) up to STEP at 169 (0xA9), so every token byte
    /// has its high bit set and cannot collide with a 7-bit ASCII character in a stored line.
    /// Values are fixed by the stored program format, so renumbering or inserting a member breaks
    /// decoding of existing programs.
    /// </summary>
    public const byte END = 128;
    public const byte FOR = 129;
    public const byte NEXT = 130;
    public const byte DATA = 131;
    public const byte INPUTN = 132;
    public const byte INPUT = 133;
    public const byte DIM = 134;
    public const byte READ = 135;
    public const byte LET = 136;
    public const byte GOTO = 137;
    public const byte RUN = 138;
    public const byte IF = 139;
    public const byte RESTORE = 140;
    public const byte GOSUB = 141;
    public const byte RETURN = 142;
    public const byte REM = 143;
    public const byte STOP = 144;
    public const byte ON = 145;
    public const byte WAIT = 146;
    public const byte LOAD = 147;
    public const byte SAVE = 148;
    public const byte VERIFY = 149;
    public const byte DEF = 150;
    public const byte POKE = 151;
    public const byte PRINTN = 152;
    public const byte PRINT = 153;
    public const byte CONT = 154;
    public const byte LIST = 155;
    public const byte CLR = 156;
    public const byte CMD = 157;
    public const byte SYS = 158;
    public const byte OPEN = 159;
    public const byte CLOSE = 160;
    public const byte GET = 161;
    public const byte NEW = 162;
    /// <summary>
    /// TAB through STEP sit in the statement range but only ever appear inside other statements,
    /// never as a line's leading keyword.
    /// </summary>
    public const byte TAB = 163;
    public const byte TO = 164;     // FOR ... TO ...
    public const byte FN = 165;
    public const byte SPC = 166;
    public const byte THEN = 167;
    public const byte NOT = 168;
    public const byte STEP = 169;

    // ---- Operators: 0xAA–0xB3 ----
    /// <summary>
    /// The operators continue straight on from STEP, so ADD is 170 (0xAA) and LSS is 179 (0xB3).
    /// </summary>
    public const byte ADD = 170;    // +
    public const byte SUB = 171;    // minus
    public const byte MUL = 172;    // *
    public const byte DIV = 173;    // /
    public const byte EXPN = 174;   // ^
    public const byte AND = 175;
    public const byte OR = 176;
    public const byte GTR = 177;    // >
    public const byte EQL = 178;    // =
    public const byte LSS = 179;    // <

    // ---- Functions: 0xB4–0xCA and 0xFF ----
    public const byte SGN = 180;
    public const byte INT = 181;
    public const byte ABS = 182;
    public const byte USR = 183;
    public const byte FRE = 184;
    public const byte POS = 185;
    public const byte SQR = 186;
    public const byte RND = 187;
    public const byte LOG = 188;
    public const byte EXP = 189;
    public const byte COS = 190;
    public const byte SIN = 191;
    public const byte TAN = 192;
    public const byte ATN = 193;
    public const byte PEEK = 194;
    public const byte LEN = 195;
    public const byte STRs = 196;
    public const byte VAL = 197;
    public const byte ASC = 198;
    public const byte CHRs = 199;
    public const byte LEFTs = 200;
    public const byte RIGHTs = 201;
    /// <summary>
    /// MIDs is 202 (0xCA), the last code in the contiguous function block. Codes 203 to 254 are not
    /// assigned here.
    /// </summary>
    public const byte MIDs = 202;
    /// <summary>
    /// PI stands apart at 255 rather than following MIDs.
    /// </summary>
    public const byte PI = 255;
}
