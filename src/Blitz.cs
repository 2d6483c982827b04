/*
 * Compiles a tokenized BASIC program into p-code and lays it out behind an embedded runtime
 * library in one image, building a text listing along the way. Compile makes two passes over the
 * source. Pass 1 fills the line, variable, array, forced-integer and DATA tables and generates
 * code only to learn each line's offset. Pass 2 regenerates the code with jump targets taken from
 * the rebased line table. Statement tokens reach the Comp* handlers through the dispatch table,
 * and expressions go through a recursive-descent chain that tracks operand types on Typestack.
 * Emitters write to Code, or to a side buffer when arguments must be reordered, and any error
 * throws LineException, abandoning the rest of its line.
 */
namespace BlitzSharp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

public sealed partial class Blitz
{
	/// <summary>
	/// Lazily built list of the four side buffers, indexed per argument by LoadSaveVerify and
	/// CompOpen.
	/// </summary>
	private byte[][]? CodeBuffs;

	private const int LOFIRST = 0;
	/// <summary>
	/// GenWord writes the low byte first for order 0 and the high byte first otherwise; addresses
	/// and IDs passed with this constant go out high byte first.
	/// </summary>
	private const int HIFIRST = 1;
	/// <summary>
	/// Line numbers must stay below this; Compile also uses it as the line number of the closing
	/// END entry.
	/// </summary>
	private const int MAXLINENUM = 64000;
	/// <summary>
	/// PushTypestack fails once TypeSP exceeds this, capping the stack at Typestack's 32 entries.
	/// </summary>
	private const int TSMAX = 31;

	/// <summary>
	/// ReadVarname returns TYPE_VAR for plain float names; expressions report every numeric value,
	/// integer or float, as TYPE_NUM.
	/// </summary>
	private const int TYPE_VAR = 1;
	private const int TYPE_STR = 2;
	private const int TYPE_INT = 3;
	private const int TYPE_NUM = 4;

	/// <summary>
	/// Names packed the way ReadVarname packs them, first character in the low byte; Primary gives
	/// them their own push opcodes.
	/// </summary>
	private const ushort TIName = 0x4954;
	private const ushort STName = 0x5453;
	private const ushort TIStrName = 0xC954;

	/// <summary>
	/// Token bytes of the tokenized source; operators such as + and = arrive as these tokens, not
	/// as ASCII.
	/// </summary>
	private const byte TOK_GOTO = 0x89;
	private const byte TOK_GOSUB = 0x8D;
	private const byte TOK_RETURN = 0x8E;
	private const byte TOK_PRINTN = 0x98;
	private const byte TOK_PRINT = 0x99;
	private const byte TOK_TAB = 0xA3;
	private const byte TOK_TO = 0xA4;
	private const byte TOK_FN = 0xA5;
	private const byte TOK_SPC = 0xA6;
	private const byte TOK_THEN = 0xA7;
	private const byte TOK_NOT = 0xA8;
	private const byte TOK_STEP = 0xA9;
	private const byte TOK_PLUS = 0xAA;
	private const byte TOK_MINUS = 0xAB;
	private const byte TOK_MULT = 0xAC;
	private const byte TOK_DIV = 0xAD;
	private const byte TOK_ARROWUP = 0xAE;
	private const byte TOK_AND = 0xAF;
	private const byte TOK_OR = 0xB0;
	private const byte TOK_GREATER = 0xB1;
	private const byte TOK_EQUAL = 0xB2;
	private const byte TOK_LESS = 0xB3;
	private const byte TOK_SGN = 0xB4;
	private const byte TOK_LEN = 0xC3;
	private const byte TOK_STR = 0xC4;
	private const byte TOK_VAL = 0xC5;
	private const byte TOK_ASC = 0xC6;
	private const byte TOK_CHR = 0xC7;
	private const byte TOK_LEFT = 0xC8;
	private const byte TOK_RIGHT = 0xC9;
	private const byte TOK_MID = 0xCA;
	private const byte TOK_PI = 0xFF;

	/// <summary>
	/// Numeric and string function opcodes are computed in Primary as token minus 0x94, which fills
	/// the values between OP_IFSKIP and OP_LEFTSTR.
	/// </summary>
	private const byte OP_GT = 1;
	private const byte OP_EQ = 2;
	private const byte OP_GE = 3;
	private const byte OP_LT = 4;
	private const byte OP_NE = 5;
	private const byte OP_LE = 6;
	private const byte OP_PLUS = 7;
	private const byte OP_MINUS = 8;
	private const byte OP_MULT = 9;
	private const byte OP_DIV = 10;
	private const byte OP_EXP = 11;
	private const byte OP_BAND = 12;
	private const byte OP_BOR = 13;
	private const byte OP_NEG = 14;
	private const byte OP_BNOT = 15;
	private const byte OP_DIM = 16;
	private const byte OP_FOR = 17;
	private const byte OP_FORSTEP = 18;
	private const byte OP_NEXT_ANY = 19;
	private const byte OP_NEXT = 20;
	private const byte OP_CLR = 21;
	private const byte OP_END_HLT = 22;
	private const byte OP_POKE = 23;
	private const byte OP_SYS = 24;
	private const byte OP_GOTO = 25;
	private const byte OP_GOSUB = 26;
	private const byte OP_STACKEVAL_TOGOTO = 27;
	private const byte OP_STACKEVAL_TOGOSUB = 28;
	private const byte OP_RETURN = 29;
	private const byte OP_RESTORE = 30;
	private const byte OP_IFSKIP = 31;
	private const byte OP_LEFTSTR = 52;
	private const byte OP_RIGHTSTR = 53;
	private const byte OP_MIDSTR = 54;
	private const byte OP_JMPABSRAW = 55;
	private const byte OP_CALL0 = 56;
	private const byte OP_RETURNEXPR = 57;
	private const byte OP_PRINTTAB = 59;
	private const byte OP_PRINTSTRNULL = 60;
	private const byte OP_PRINTSTRTAB = 61;
	private const byte OP_PRINTNL = 62;
	private const byte OP_PRINTNULL = 63;
	private const byte OP_TOS2SPC = 64;
	private const byte OP_TOS2TAB = 65;
	private const byte OP_CMD = 66;
	private const byte OP_PRINTLN = 67;
	private const byte OP_PRINTCR = 68;
	private const byte OP_PRINTCRNULL = 69;
	private const byte OP_GET = 70;
	private const byte OP_INPUTN_PUSH = 72;
	private const byte OP_STOP = 73;
	private const byte OP_READSTRING = 74;
	private const byte OP_READVAR = 75;
	private const byte OP_WAIT = 76;
	private const byte OP_NEW = 78;
	private const byte OP_END = 79;
	private const byte OP_INPUT0_PUSH = 80;
	private const byte OP_INPUTPULL_LAST = 81;
	private const byte OP_IF = 82;
	private const byte OP_INPUT_PUSH_LAST = 83;
	private const byte OP_INPUT_PUSH_MORE = 85;
	private const byte OP_SETTI = 86;
	private const byte OP_INPUTPULL_MORE = 87;
	private const byte OP_IFRETURN = 88;
	private const byte OP_LOAD = 93;
	private const byte OP_SAVE = 94;
	private const byte OP_VERIFY = 95;
	private const byte OP_OPEN = 96;
	private const byte OP_CLOSE = 97;
	private const byte OP_PUSHEXTFLOAT = 160;
	private const byte OP_PUSHEXTFLOAT2 = 161;
	private const byte OP_PUSHARRAY = 164;
	private const byte OP_PUSHARRAY2 = 165;
	private const byte OP_BSLDATA = 168;
	private const byte OP_PUSHPI = 170;
	private const byte OP_PUSHST = 171;
	private const byte OP_PUSHTI = 172;
	private const byte OP_PUSHTISTR = 175;
	private const byte OP_PUSHINT10 = 186;
	private const byte OP_STOEXTFLOAT = 224;
	private const byte OP_STOEXTFLOAT2 = 225;
	private const byte OP_STOEXTARRAY = 228;
	private const byte OP_STOEXTARRAY2 = 229;

	/// <summary>
	/// Name bytes of the one-dimensional array that VarGenArrayInit dimensions first.
	/// </summary>
	private const byte ARRAYINFO_NAME_LO = 0xDA;
	private const byte ARRAYINFO_NAME_HI = 0xAA;

	/// <summary>
	/// Error numbers, mapped to message text by the Errors dictionary.
	/// </summary>
	private static class Err
	{
		public const int Syntax = 1;
		public const int LineNumTooBig = 2;
		public const int FloatExpected = 3;
		public const int ExpectedChar = 4;
		public const int NumberFormat = 5;
		public const int UndefFunc = 6;
		public const int VarExp = 7;
		public const int TypeMismatch = 8;
		public const int Overflow = 9;
		public const int FormulaTooComplex = 10;
		public const int IllegalAssignment = 11;
		public const int IllegalCommand = 12;
		public const int UndefdStatement = 13;
		public const int ForcedIntOverflow = 14;
		public const int UnknownBasicToken = 15;
		public const int ProgramTooBig = 16;
	}

	private static class Warning
	{
		public const int ChangedArrayDim = 1;
		public const int ArrayRedimensioned = 2;
	}

	/// <summary>
	/// Tokenized program; reading starts at index 2.
	/// </summary>
	private readonly byte[] srcFile;
	/// <summary>
	/// When set, the array setup code and DATA section start at Pdata index 0x4000 instead of right
	/// after the header.
	/// </summary>
	private readonly bool bSkip0;
	/// <summary>
	/// Pdata index of the six-word header, right after the runtime library copy.
	/// </summary>
	private int PdataStart;
	/// <summary>
	/// Next write index in Pdata while Compile lays out the image.
	/// </summary>
	private int PdataIx;
	private int ArrayinfoStart;
	private int VartabStart;
	private int VartabEnd;
	private int DataStart;
	private int ProgStart;
	/// <summary>
	/// Read index in srcFile, advanced one line record at a time.
	/// </summary>
	private int pSrc;
	private int pInbuf;
	/// <summary>
	/// 1 or 2. AddLine, EnterVar, EnterArray, DataGen and AddForcedInt write only in pass 1;
	/// GenPatch and the error and warning counters act only in pass 2.
	/// </summary>
	private int Pass;
	/// <summary>
	/// Line shown in messages and the listing; Compile sets it to 0 and MAXLINENUM to label the CLR
	/// and END code.
	/// </summary>
	private ushort curLine;
	/// <summary>
	/// Statement handlers indexed by token minus 0x80, so their order must follow the statement
	/// token values.
	/// </summary>
	private readonly Action[] dispatch;
	private byte[]? _rtlib;
	/// <summary>
	/// DATA bytes written in pass 1.
	/// </summary>
	private int iData;
	private int nDataItems;
	private int nErrors;
	private int nWarnings;
	/// <summary>
	/// Typestack depth; Expression resets it for each top-level expression.
	/// </summary>
	private int TypeSP;
	/// <summary>
	/// Next write index in Code.
	/// </summary>
	private int iCode;
	/// <summary>
	/// When set, GenByte appends to pWrite, whose byte 0 counts the bytes, instead of Code.
	/// </summary>
	private bool bBufmode;
	private byte[]? pWrite;
	private int iBuff;
	private int nLines;
	/// <summary>
	/// ReadNum state: the characters collected in rn_buff, and the character just read.
	/// </summary>
	private int rn_n;
	private byte rn_c;
	private int nForcedInts;
	private int nVars;
	private int nArrays;

	private byte[][] GetCodeBuffs()
	{
		return (this.CodeBuffs ??= new byte[][] { this.CBuff1, this.CBuff2, this.CBuff3, this.CBuff4 });
	}
	/// <summary>
	/// Compiles comma-separated numeric expressions, one per dimension, returns how many, and
	/// pushes back the following character so callers can check for ')'; "I,J+1)" gives 2. It goes
	/// through NumExpression, which resets the type stack, so it serves statements; Primary uses
	/// GenIndices.
	/// </summary>
	private int PushArrayIndices()
	{
		int nDims = 0;
		byte c;

		do
		{
			this.NumExpression();
			nDims++;
			c = this.GetChr();
		} while (c == ',');

		this.UngetChr();
		return nDims;
	}
	/// <summary>
	/// With bMust false, anything that is not a line number returns -1 instead of raising Syntax.
	/// </summary>
	private int ReadLinenum(bool bMust)
	{
		byte[] buff = new byte[5];
		int i;

		// A whole number from 32768 on comes back as a float, with its value in i.
		int ret = this.ReadNum(out i, buff);
		// Accepts an integer result, or a float that is a whole number above 32767; 10.5 leaves i
		// at 0 and is rejected.
		if ((ret != 1) && !((ret == 2) && (i > 32767)))
		{
			if (bMust) this.Error(Blitz.Err.Syntax);
			else return -1;
		}
		else
		{
			// The accepted range is 0 to 63999.
			if (i > (Blitz.MAXLINENUM - 1)) this.Error(Blitz.Err.LineNumTooBig);
		}

		return i;
	}
	/// <summary>
	/// Shared by INPUT and INPUT#: each variable's address is pushed, then an opcode marking it
	/// first or later and more or last. INPUT A,B,C gives OP_INPUT_PUSH_MORE, OP_INPUTPULL_MORE,
	/// OP_INPUTPULL_LAST; one variable gives OP_INPUT_PUSH_LAST.
	/// </summary>
	private void Input()
	{
		int n = 0;
		bool bDone = false;
		do
		{
			ushort name = this.ReadVarname(out int type, out bool bArray);
			if (name == 0) this.Error(Blitz.Err.VarExp);

			int ID;
			if (bArray)
			{
				int nDims = this.PushArrayIndices();
				ID = this.RefArray(name, nDims, out bool warn);
				if (warn) this.Warn(Blitz.Warning.ChangedArrayDim);
				this.SynChk((byte)')');
			}
			else
			{
				ID = this.RefVar(name);
			}

			this.GenPushVarAddress(ID, type, bArray);

			if (this.TryChr((byte)','))
			{
				if (n == 0) this.GenByte(Blitz.OP_INPUT_PUSH_MORE);
				else this.GenByte(Blitz.OP_INPUTPULL_MORE);
			}
			else
			{
				if (n == 0) this.GenByte(Blitz.OP_INPUT_PUSH_LAST);
				else this.GenByte(Blitz.OP_INPUTPULL_LAST);
				bDone = true;
			}

			n++;
		} while (!bDone);
	}
	/// <summary>
	/// n is 1 while a compiled value awaits printing, and the next item first emits OP_PRINTSTRNULL
	/// for it; Comma records a trailing ',' or ';', which changes the closing opcode. PRINT A;B
	/// gives A, OP_PRINTSTRNULL, B, OP_PRINTNL.
	/// </summary>
	private void Print(byte Token)
	{
		int n = 0;
		bool Comma = false;

		byte c;
		do
		{
			c = this.GetChr();
			switch (c)
			{
				case (byte)'\0':
				case (byte)':':

					// Pushed back for CompileLine; the loop still stops because c holds the
					// terminator.
					this.UngetChr();

					// A pending value ends with OP_PRINTNL, or with OP_PRINTSTRNULL after ';'; an
					// empty PRINT gets OP_PRINTNULL, an empty list after a separator gets nothing,
					// and PRINT# uses its own variants.
					if (n != 0)
					{
						if (Comma)
						{
							this.GenByte(Blitz.OP_PRINTSTRNULL);
							if (Token == Blitz.TOK_PRINTN) this.GenByte(Blitz.OP_PRINTCRNULL);
						}
						else
						{
							if (Token == Blitz.TOK_PRINTN) this.GenByte(Blitz.OP_PRINTLN);
							else this.GenByte(Blitz.OP_PRINTNL);
						}
					}
					else
					{
						if (Comma)
						{
							if (Token == Blitz.TOK_PRINTN) this.GenByte(Blitz.OP_PRINTCRNULL);
						}
						else
						{
							if (Token == Blitz.TOK_PRINTN) this.GenByte(Blitz.OP_PRINTCR);
							else this.GenByte(Blitz.OP_PRINTNULL);
						}
					}

					break;

				// A pending value is printed with OP_PRINTSTRTAB; otherwise OP_PRINTTAB stands
				// alone.
				case (byte)',':
					if (n != 0)
					{
						this.GenByte(Blitz.OP_PRINTSTRTAB);
						n = 0;
					}
					else
					{
						this.GenByte(Blitz.OP_PRINTTAB);
					}
					Comma = true;
					break;

				case (byte)';':
					Comma = true;
					break;

				// No '(' is read before the argument, only ')' after it.
				case Blitz.TOK_TAB:
					if (n != 0) this.GenByte(Blitz.OP_PRINTSTRNULL);
					n = 0;
					this.NumExpression();
					this.GenByte(Blitz.OP_TOS2TAB);
					this.SynChk((byte)')');
					break;

				case Blitz.TOK_SPC:
					if (n != 0) this.GenByte(Blitz.OP_PRINTSTRNULL);
					n = 0;
					this.NumExpression();
					this.GenByte(Blitz.OP_TOS2SPC);
					this.SynChk((byte)')');
					break;

				default:
					this.UngetChr();
					if (n != 0) this.GenByte(Blitz.OP_PRINTSTRNULL);
					this.Expression();
					Comma = false;
					n = 1;
					break;
			}
		} while ((c != 0) && (c != ':'));
	}

	/// <summary>
	/// In pass 1 a forward target is still 0 and tolerated; in pass 2 the rebased table is
	/// complete, so 0 means no such line. The address word is written either way, keeping the code
	/// length equal across passes.
	/// </summary>
	private void GotoGosub(byte Token)
	{
		int linenum = this.ReadLinenum(true);
		int codeaddr = this.GetLineaddress(linenum);
		if ((this.Pass == 2) && (codeaddr == 0)) this.Error(Blitz.Err.UndefdStatement);

		this.GenByte(Token);
		this.GenWord((ushort)codeaddr, Blitz.HIFIRST);
	}

	/// <summary>
	/// The first argument goes into CBuff1 and the second straight into Code, so POKE A,B yields
	/// code for B, code for A, then OP_POKE.
	/// </summary>
	private void WaitPoke(byte Token)
	{
		this.GenSetbufmode(this.CBuff1);
		this.NumExpression();
		this.GenSetbufmode(null);
		this.SynChk((byte)',');
		this.NumExpression();
		for (int w = 0; w < this.CBuff1[0]; w++)
		{
			this.GenByte(this.CBuff1[w + 1]);
		}
		this.GenByte(Token);
	}

	/// <summary>
	/// Argument one must be a string and the rest numeric; LOAD takes up to three, SAVE and VERIFY
	/// two, and at least two are required. Buffers are copied last to first, so LOAD "X",8,1 yields
	/// code for 1, 8 and "X", then OP_LOAD and 3.
	/// </summary>
	private void LoadSaveVerify(byte Token)
	{
		byte[][] pBuffs = this.GetCodeBuffs();

		int i = 0;
		int max = 2;
		if (Token == Blitz.OP_LOAD) max = 3;

		do
		{
			this.GenSetbufmode(pBuffs[i]);

			if (i == 0)
			{
				this.StringExpression();
			}
			else
			{
				this.NumExpression();
			}

			i++;
		} while (this.TryChr((byte)',') && i < max);
		if (i < 2) this.Error(Blitz.Err.Syntax);

		int n = i;
		i--;

		// merge buffers
		this.GenSetbufmode(null);
		for (; i >= 0; i--)
		{
			byte[] p = pBuffs[i];
			for (int w = 0; w < p[0]; w++)
			{
				this.GenByte(p[1 + w]);
			}
		}

		this.GenByte(Token);
		this.GenByte((byte)n);
	}
	private void CompEnd()
	{
		this.GenByte(Blitz.OP_END);
	}

	/// <summary>
	/// FOR I=1 TO 10 gives push 1, store I, push 10, push address of I, OP_FOR; a STEP value is
	/// compiled before the address and selects OP_FORSTEP.
	/// </summary>
	private void CompFor()
	{
		ushort name = this.ReadVarname(out int type, out bool array);
		if (name == 0) this.Error(Blitz.Err.VarExp);
		if ((type == Blitz.TYPE_STR) || array) this.Error(Blitz.Err.TypeMismatch);

		int ID = this.RefVar(name);
		this.SynChk(Blitz.TOK_EQUAL);
		this.NumExpression();
		this.GenStoVar(ID);
		this.SynChk(Blitz.TOK_TO);
		this.NumExpression();
		byte token = Blitz.OP_FOR;
		if (this.TryChr(Blitz.TOK_STEP))
		{
			this.NumExpression();
			token = Blitz.OP_FORSTEP;
		}
		this.GenPushVarAddress(ID, type, array);
		this.GenByte(token);
	}

	/// <summary>
	/// A bare NEXT emits OP_NEXT_ANY; a missing name after a comma is a syntax error.
	/// </summary>
	private void CompNext()
	{
		bool bMore = false;
		do
		{
			ushort name = this.ReadVarname(out int type, out bool array);
			if (name == 0)
			{
				if (bMore) this.Error(Blitz.Err.Syntax);
				this.GenByte(Blitz.OP_NEXT_ANY);
			}
			else
			{
				if ((type == Blitz.TYPE_STR) || array) this.Error(Blitz.Err.TypeMismatch);
				int ID = this.RefVar(name);
				this.GenPushVarAddress(ID, type, array);
				this.GenByte(Blitz.OP_NEXT);
			}

			bMore = true;
		} while (this.TryChr((byte)','));
	}

	/// <summary>
	/// Each item goes into Data as a length byte and its characters: phase 0 is inside an item, 1
	/// after a comma, 2 at ':' or the end of the line. Quotes are dropped and spaces skipped, so
	/// 12, "A B" stores 02 '1' '2' 02 'A' 'B'.
	/// </summary>
	private void CompData()
	{
		int phase = 0;
		while (phase != 2)
		{
			phase = 0;
			int lenaddr = this.DataGetIndex();
			// Placeholder length byte, patched when the item ends.
			this.DataGen(0);
			this.DataNewitem();
			int length = 0;
			do
			{
				byte c = this.GetChr();
				if ((c == ':') || (c == 0)) phase = 2;
				if (c == ',') phase = 1;
				if (phase != 0)
					this.DataPatch(lenaddr, (byte)length);
				else
				{
					if (c != '\"')
					{
						this.DataGen(c);
						length++;
					}
				}
			} while (phase == 0);
		}
		this.UngetChr();
	}
	/// <summary>
	/// INPUT# pushes its channel and OP_INPUTN_PUSH where INPUT emits OP_INPUT0_PUSH; both then
	/// share Input.
	/// </summary>
	private void CompInputN()
	{
		this.NumExpression();
		this.GenByte(Blitz.OP_INPUTN_PUSH);
		this.SynChk((byte)',');
		this.Input();
	}

	private void CompInput()
	{
		this.GenByte(Blitz.OP_INPUT0_PUSH);
		this.Input();
	}

	/// <summary>
	/// Emits the size expressions, OP_DIM, the dimension count, the name low byte first and the
	/// array ID high byte first. DefArray marks the array, so VarGenArrayInit adds no implicit DIM
	/// for it.
	/// </summary>
	private void CompDim()
	{
		do
		{
			ushort name = this.ReadVarname(out int type, out bool array);
			if (name == 0) this.Error(Blitz.Err.VarExp);
			// ReadVarname has already pushed back any character other than '(', so this check
			// fails for a name without one.
			if (!array) this.SynChk((byte)'(');
			int nDims = this.PushArrayIndices();
			this.SynChk((byte)')');
			int ID = this.DefArray(name, nDims, out bool warn);
			if (warn) this.Warn(Blitz.Warning.ArrayRedimensioned);

			this.GenByte(Blitz.OP_DIM);
			this.GenByte((byte)nDims);
			this.GenWord(name);
			this.GenWord((ushort)ID, Blitz.HIFIRST);
		} while (this.TryChr((byte)','));
	}

	private void CompRead()
	{
		do
		{
			ushort name = this.ReadVarname(out int type, out bool array);
			if (name == 0) this.Error(Blitz.Err.VarExp);

			int ID;
			if (array)
			{
				int nDims = this.PushArrayIndices();
				ID = this.RefArray(name, nDims, out bool warn);
				if (warn) this.Warn(Blitz.Warning.ChangedArrayDim);
				this.SynChk((byte)')');
			}
			else
			{
				ID = this.RefVar(name);
			}

			this.GenPushVarAddress(ID, type, array);

			if (type == Blitz.TYPE_STR)
			{
				this.GenByte(Blitz.OP_READSTRING);
			}
			else
			{
				this.GenByte(Blitz.OP_READVAR);
			}
		} while (this.TryChr((byte)','));
	}

	/// <summary>
	/// Handles LET and lines that start with a name. Array subscripts precede the value, so A(3)=5
	/// on the first array gives push 3, push 5, OP_STOEXTARRAY 7. TIStrName is set through OP_SETTI
	/// and needs a string.
	/// </summary>
	private void CompLet()
	{
		bool bTIStr = false;
		int ID = 0;

		ushort name = this.ReadVarname(out int type, out bool bArray);
		if (name == 0) this.Error(Blitz.Err.VarExp);

		if (bArray)
		{
			int nDims = this.PushArrayIndices();
			ID = this.RefArray(name, nDims, out bool warn);
			if (warn) this.Warn(Blitz.Warning.ChangedArrayDim);
			this.SynChk((byte)')');
		}
		else
		{
			if ((name == Blitz.TIName) || (name == Blitz.STName)) this.Error(Blitz.Err.IllegalAssignment);
			if (name == Blitz.TIStrName)
				bTIStr = true;
			else
				ID = this.RefVar(name);
		}

		this.SynChk(Blitz.TOK_EQUAL);

		// Integer and float targets both take TYPE_NUM.
		if (type != Blitz.TYPE_STR) type = Blitz.TYPE_NUM;

		int t2 = this.Expression();
		if (type != t2) this.Error(Blitz.Err.TypeMismatch);
		if (bTIStr && (t2 != Blitz.TYPE_STR)) this.Error(Blitz.Err.TypeMismatch);

		if (bArray) this.GenStoArray(ID);
		else if (bTIStr) this.GenByte(Blitz.OP_SETTI);
		else this.GenStoVar(ID);
	}
	private void CompGoto()
	{
		this.GotoGosub(Blitz.OP_GOTO);
	}
	/// <summary>
	/// Without a number, RUN jumps to the entry after the -1 start entry: the first line, or END
	/// for an empty program.
	/// </summary>
	private void CompRun()
	{
		this.GenByte(Blitz.OP_CLR);
		int linenum = this.ReadLinenum(false);
		int codeaddr;
		if (linenum == -1)
			codeaddr = this.FindNextline(-1);
		else
			codeaddr = this.GetLineaddress(linenum);
		if ((this.Pass == 2) && (codeaddr == 0)) this.Error(Blitz.Err.UndefdStatement);

		this.GenByte(Blitz.OP_GOTO);
		this.GenWord((ushort)codeaddr, Blitz.HIFIRST);
	}
	/// <summary>
	/// IF c GOTO n, IF c THEN GOTO n and IF c THEN n emit OP_IF and an address; THEN RETURN emits
	/// OP_IFRETURN; any other THEN emits OP_IFSKIP and a distance byte, and CompileLine compiles
	/// the rest of the line as statements.
	/// </summary>
	private void CompIf()
	{
		this.NumExpression();

		int codeaddr;
		if (this.TryChr(Blitz.TOK_GOTO))
		{
			int linenum = this.ReadLinenum(true);
			this.GenByte(Blitz.OP_IF);
			codeaddr = this.GetLineaddress(linenum);
			if ((this.Pass == 2) && (codeaddr == 0)) this.Error(Blitz.Err.UndefdStatement);

			this.GenWord((ushort)codeaddr, Blitz.HIFIRST);
		}
		else
		{
			this.SynChk(Blitz.TOK_THEN);
			if (this.TryChr(Blitz.TOK_GOTO))
			{
				int linenum = this.ReadLinenum(true);
				this.GenByte(Blitz.OP_IF);
				codeaddr = this.GetLineaddress(linenum);
				if (this.Pass == 2 && (codeaddr == 0)) this.Error(Blitz.Err.UndefdStatement);

				this.GenWord((ushort)codeaddr, Blitz.HIFIRST);
			}
			else
			{
				int linenum = this.ReadLinenum(false);
				if (linenum != -1)
				{
					this.GenByte(Blitz.OP_IF);
					codeaddr = this.GetLineaddress(linenum);
					if ((this.Pass == 2) && (codeaddr == 0)) this.Error(Blitz.Err.UndefdStatement);

					this.GenWord((ushort)codeaddr, Blitz.HIFIRST);
				}
				else
				{
					if (this.TryChr(Blitz.TOK_RETURN))
					{
						this.GenByte(Blitz.OP_IFRETURN);
					}
					else
					{
						// Subtracting the -1 entry's address, ProgStart, turns the next line's
						// address into a Code index; with the byte at 40 and the next line at 52
						// the byte becomes 13. On the last line the next entry is END.
						this.GenByte(Blitz.OP_IFSKIP);
						int flagpos = this.GenGetIndex();
						this.GenByte(0);

						if (this.Pass == 2)
						{
							codeaddr = this.FindNextline(this.curLine);
							codeaddr -= this.GetLineaddress(-1);
							this.GenPatch(flagpos, (byte)(codeaddr - flagpos + 1));
						}
					}
				}
			}
		}
	}

	private void CompRestore()
	{
		this.GenByte(Blitz.OP_RESTORE);
	}

	private void CompGosub()
	{
		this.GotoGosub(Blitz.OP_GOSUB);
	}

	private void CompReturn()
	{
		this.GenByte(Blitz.OP_RETURN);
	}
	/// <summary>
	/// Spaces are ignored and ':' does not end the remark. After each **FI, a comma list of plain
	/// float scalar names is recorded as forced integers; the list stops at the first name that is
	/// missing, typed or indexed.
	/// </summary>
	private void CompRem()
	{
		for (; ; )
		{
			if (this.TryString("**FI"))
			{
				bool bDone;
				do
				{
					bDone = true;
					ushort name = this.ReadVarname(out int type, out bool array);
					if ((name != 0) && (type == Blitz.TYPE_VAR) && !array)
					{
						this.AddForcedInt(name);
						bDone = false;
					}
				} while (!bDone && this.TryChr((byte)','));
			}

			if (this.GetChr() == 0) break;
		}

		this.UngetChr();
	}

	private void CompStop()
	{
		this.GenByte(Blitz.OP_STOP);
	}

	/// <summary>
	/// The length byte is patched to its distance to the end of the list plus one: three targets
	/// take six bytes, giving 8.
	/// </summary>
	private void CompOn()
	{
		this.NumExpression();
		byte cmd;

		if (this.TryChr(Blitz.TOK_GOTO))
			cmd = Blitz.OP_STACKEVAL_TOGOTO;
		else if (this.TryChr(Blitz.TOK_GOSUB))
			cmd = Blitz.OP_STACKEVAL_TOGOSUB;
		else
		{
			this.Error(Blitz.Err.Syntax);
			return;
		}
		this.GenByte(cmd);
		int flagpos = this.GenGetIndex();
		this.GenByte(0);

		do
		{
			int linenum = this.ReadLinenum(true);
			int codeaddr = this.GetLineaddress(linenum);
			if (this.Pass == 2 && (codeaddr == 0)) this.Error(Blitz.Err.UndefdStatement);

			this.GenWord((ushort)codeaddr, Blitz.HIFIRST);
		} while (this.TryChr((byte)','));

		this.GenPatch(flagpos, (byte)(this.GenGetIndex() - flagpos + 1));
	}

	private void CompWait()
	{
		this.WaitPoke(Blitz.OP_WAIT);
	}

	private void CompLoad()
	{
		this.LoadSaveVerify(Blitz.OP_LOAD);
	}

	private void CompSave()
	{
		this.LoadSaveVerify(Blitz.OP_SAVE);
	}

	private void CompVerify()
	{
		this.LoadSaveVerify(Blitz.OP_VERIFY);
	}

	/// <summary>
	/// Emits OP_JMPABSRAW, the ID and ID + 7 low byte first, a length byte, the body and
	/// OP_RETURNEXPR. ID n*7+2 is the offset of entry n's value bytes in the table CopyVartab
	/// writes. The length counts from OP_JMPABSRAW through OP_RETURNEXPR: a 3-byte body gives 10.
	/// </summary>
	private void CompDef()
	{
		this.SynChk(Blitz.TOK_FN);
		ushort name = this.ReadVarname(out int type, out bool array);
		if (name == 0) this.Error(Blitz.Err.VarExp);
		if (type != Blitz.TYPE_VAR || !array) this.Error(Blitz.Err.Syntax);

		name = this.VarMakefunc(name);

		int ID = this.DefFunc(name);

		int patchpos1 = this.GenGetIndex();
		this.GenByte(Blitz.OP_JMPABSRAW);
		this.GenWord((ushort)ID);
		this.GenWord((ushort)(ID + 7));
		int patchpos2 = this.GenGetIndex();
		this.GenByte(0);

		name = this.ReadVarname(out type, out array);
		if (name == 0) this.Error(Blitz.Err.VarExp);
		if (type != Blitz.TYPE_VAR || array) this.Error(Blitz.Err.TypeMismatch);

		// The parameter becomes an ordinary variable.
		this.RefVar(name);
		this.SynChk((byte)')');
		this.SynChk(Blitz.TOK_EQUAL);
		this.NumExpression();
		this.GenByte(Blitz.OP_RETURNEXPR);

		int patchpos3 = this.GenGetIndex();
		this.GenPatch(patchpos2, (byte)(patchpos3 - patchpos1));
	}
	private void CompPoke()
	{
		this.WaitPoke(Blitz.OP_POKE);
	}

	/// <summary>
	/// Without a list, PRINT# n emits the channel and OP_PRINTCR.
	/// </summary>
	private void CompPrintN()
	{
		this.NumExpression();
		if (this.TryChr((byte)','))
		{
			this.GenByte(Blitz.OP_CMD);
			this.Print(Blitz.TOK_PRINTN);
		}
		else this.GenByte(Blitz.OP_PRINTCR);
	}

	private void CompPrint()
	{
		this.Print(Blitz.TOK_PRINT);
	}

	private void CompCont()
	{
		this.Error(Blitz.Err.IllegalCommand);
	}

	private void CompList()
	{
		this.Error(Blitz.Err.IllegalCommand);
	}

	private void CompClr()
	{
		this.GenByte(Blitz.OP_CLR);
	}

	private void CompCmd()
	{
		this.NumExpression();
		this.GenByte(Blitz.OP_CMD);
	}

	private void CompSys()
	{
		this.NumExpression();
		this.GenByte(Blitz.OP_SYS);
		this.GenByte((byte)':');
	}

	/// <summary>
	/// Takes up to three numeric arguments and a fourth string, copied last to first: OPEN
	/// 1,8,15,"I" yields code for "I", 15, 8 and 1, then OP_OPEN and 4.
	/// </summary>
	private void CompOpen()
	{
		byte[][] pBuffs = this.GetCodeBuffs();

		int i = 0;
		do
		{
			this.GenSetbufmode(pBuffs[i]);
			if (i < 3)
			{
				this.NumExpression();
			}
			else
			{
				this.StringExpression();
			}
			i++;
		} while (this.TryChr((byte)',') && i < 4);

		int n = i;
		i--;

		// merge buffers
		this.GenSetbufmode(null);
		for (; i >= 0; i--)
		{
			byte[] p = pBuffs[i];
			for (int w = 0; w < p[0]; w++)
			{
				this.GenByte(p[1 + w]);
			}
		}

		this.GenByte(Blitz.OP_OPEN);
		this.GenByte((byte)n);
	}

	private void CompClose()
	{
		this.NumExpression();
		this.GenByte(Blitz.OP_CLOSE);
	}

	/// <summary>
	/// For GET# the channel code and OP_INPUTN_PUSH are built once in CBuff1 and copied before each
	/// variable's address push, so every OP_GET gets its channel.
	/// </summary>
	private void CompGet()
	{
		bool bHash = false;

		if (this.TryChr((byte)'#'))
		{
			bHash = true;
			this.GenSetbufmode(this.CBuff1);
			this.NumExpression();
			this.GenByte(Blitz.OP_INPUTN_PUSH);
			this.GenSetbufmode(null);
			this.SynChk((byte)',');
		}

		do
		{
			ushort name = this.ReadVarname(out int type, out bool array);

			int ID;
			if (array)
			{
				int nDims = this.PushArrayIndices();
				ID = this.RefArray(name, nDims, out bool warn);
				if (warn) this.Warn(Blitz.Warning.ChangedArrayDim);
				this.SynChk((byte)')');
			}
			else
			{
				ID = this.RefVar(name);
			}

			if (bHash)
			{
				for (int w = 0; w < this.CBuff1[0]; w++)
				{
					this.GenByte(this.CBuff1[w + 1]);
				}
			}

			this.GenPushVarAddress(ID, type, array);
			this.GenByte(Blitz.OP_GET);
		} while (this.TryChr((byte)','));
	}
	private void CompNew()
	{
		this.GenByte(Blitz.OP_NEW);
	}
	/// <summary>
	/// Side buffers for compiling arguments out of order; byte 0 counts the bytes after it.
	/// </summary>
	private readonly byte[] CBuff1 = new byte[128];
	private readonly byte[] CBuff2 = new byte[128];
	private readonly byte[] CBuff3 = new byte[128];
	private readonly byte[] CBuff4 = new byte[128];

	/// <summary>
	/// Output image; Run returns the bytes from index 2047, where the runtime library starts, up to
	/// PdataIx.
	/// </summary>
	private readonly byte[] Pdata = new byte[0xC000];
	/// <summary>
	/// One zero-terminated source line of at most 255 bytes.
	/// </summary>
	private readonly byte[] Inbuf = new byte[0x100];
	private readonly StringBuilder _lst = new();
	/// <summary>
	/// DATA items gathered in pass 1, copied out by DataGenDataSection.
	/// </summary>
	private readonly byte[] Data = new byte[0x8000];
	private readonly int[] Typestack = new int[32];
	/// <summary>
	/// Code of the current pass; pass 2 overwrites pass 1's before CopyCode moves it into Pdata.
	/// </summary>
	private readonly byte[] Code = new byte[0xC000];
	/// <summary>
	/// Source lines in source order, between the -1 and MAXLINENUM entries that Compile adds.
	/// </summary>
	private readonly LINE[] LineTable = new LINE[8192];
	/// <summary>
	/// ASCII text of the number ReadNum reads.
	/// </summary>
	private readonly byte[] rn_buff = new byte[80];
	private readonly ARRAY[] ArrayTable = new ARRAY[1024];
	private readonly VAR[] VarTable = new VAR[1024];
	/// <summary>
	/// Names recorded after **FI in remarks.
	/// </summary>
	private readonly ushort[] ForcedInts = new ushort[256];

	public Blitz(byte[] sourcePrg, bool skip0)
	{
		this.srcFile = sourcePrg ?? throw new ArgumentNullException(nameof(sourcePrg));
		this.bSkip0 = skip0;
		this.dispatch = new Action[]
		{
			this.CompEnd, this.CompFor, this.CompNext, this.CompData, this.CompInputN, this.CompInput,
			this.CompDim, this.CompRead, this.CompLet, this.CompGoto, this.CompRun, this.CompIf,
			this.CompRestore, this.CompGosub, this.CompReturn, this.CompRem, this.CompStop, this.CompOn,
			this.CompWait, this.CompLoad, this.CompSave, this.CompVerify, this.CompDef, this.CompPoke,
			this.CompPrintN, this.CompPrint, this.CompCont, this.CompList, this.CompClr, this.CompCmd,
			this.CompSys, this.CompOpen, this.CompClose, this.CompGet, this.CompNew,
		};
	}

	/// <summary>
	/// The format string is used as is when there are no arguments, so braces in plain text stay
	/// literal.
	/// </summary>
	private void List(string fmt, params object[] args)
	{
		_lst.Append(args.Length == 0 ? fmt : string.Format(fmt, args));
	}
	private void ListBuf(string b)
	{
		_lst.Append(b);
	}
	private void ListCR()
	{
		_lst.Append('\n');
	}
	private bool ReadLine()
	{
		this.pInbuf = 0;

		if ((this.srcFile[this.pSrc] == 0) && (this.srcFile[this.pSrc + 1] == 0)) return false;

		this.curLine = (ushort)(this.srcFile[this.pSrc + 2] + 256 * this.srcFile[this.pSrc + 3]);

		// ReadLine runs outside the per-line catch, so this error ends the compile in Run.
		if (this.curLine > (Blitz.MAXLINENUM - 1)) this.Error(Blitz.Err.LineNumTooBig);

		this.pSrc += 4;

		int i = 0;
		byte c;
		do
		{
			c = this.srcFile[this.pSrc++];
			if (i == this.Inbuf.Length) throw new InvalidDataException(
				$"line {this.curLine} is longer than {this.Inbuf.Length - 1} bytes");
			this.Inbuf[i++] = c;

		} while (c != 0);
		this.pInbuf = 0;
		return true;
	}
	/// <summary>
	/// Skips spaces; string constants use GetChrAll to keep theirs.
	/// </summary>
	private byte GetChr()
	{
		byte c;
		do
		{
			c = this.Inbuf[this.pInbuf];
			this.pInbuf++;
		} while (c == (byte)' ');
		return c;
	}
	private byte GetChrAll()
	{
		byte c = this.Inbuf[this.pInbuf];
		this.pInbuf++;
		return c;
	}
	/// <summary>
	/// After GetChr skipped spaces, one step back lands on the character it returned.
	/// </summary>
	private void UngetChr()
	{
		this.pInbuf--;
	}
	private bool TryChr(byte tc)
	{
		byte c = this.GetChr();
		if (c != tc) this.UngetChr();
		return c == tc;
	}
	/// <summary>
	/// Matches ignoring spaces; restores the position on a mismatch.
	/// </summary>
	private bool TryString(string pS)
	{
		int n = this.pInbuf;

		for (int i = 0; i < pS.Length; i++)
		{
			byte c = this.GetChr();
			if ((byte)pS[i] != c)
			{
				this.pInbuf = n;
				return false;
			}
		}
		return true;
	}
	private int GetBufpos()
	{
		return this.pInbuf;
	}
	/// <summary>
	/// Tokens between V2.END and V2.NEW dispatch; anything else raises UnknownBasicToken.
	/// </summary>
	private void CompToken(byte Tok)
	{
		if (Tok is >= V2.END and <= V2.NEW)
			this.dispatch[Tok - 0x80]();
		else
			this.Error(Blitz.Err.UnknownBasicToken);
	}

	/// <summary>
	/// Tokens with the top bit set go to their handler and anything else is an assignment; runs of
	/// ':' are skipped.
	/// </summary>
	private void CompileLine(ushort LineNum)
	{
		// Ends any buffer mode an error may have left on in the previous line.
		this.GenSetbufmode(null);

		this.AddLine(LineNum, this.GenGetIndex(), true);
		byte c;
		do
		{
			int nsep = 0;
			c = this.GetChr();
			while (c == ':')
			{
				nsep++;
				c = this.GetChr();
			}

			if (c == 0) return;
			if ((c & 0x80) != 0)
				this.CompToken(c);
			else
			{
				this.UngetChr();
				this.CompToken(V2.LET);
			}

			c = this.GetChr();
			if (c != ':') this.UngetChr();
		} while (c != 0);
	}
	/// <summary>
	/// The header goes right after the library: 1000 library bytes give PdataStart 3047.
	/// </summary>
	private bool LoadRtlib()
	{
		if (this._rtlib is null) return false;
		int nBytes = this._rtlib.Length;
		Array.Copy(this._rtlib, 0, this.Pdata, 2047, nBytes);
		this.PdataStart = 2049 + nBytes - 2;
		return true;
	}

	/// <summary>
	/// The image is returned only when no error was counted. If a LineException escapes Compile
	/// while nErrors is 0, as for one raised in pass 1, the count becomes 1.
	/// </summary>
	public BlitzResult Run()
	{
		this._rtlib = LoadEmbeddedRtlib();

		int errs;
		try
		{
			errs = this.Compile();
		}
		catch (LineException)
		{
			if (this.nErrors == 0) this.nErrors = 1;
			errs = this.nErrors;
		}

		byte[]? output = null;
		if (errs == 0)
		{
			int outLen = this.PdataIx - 2047;
			output = new byte[outLen];
			Array.Copy(this.Pdata, 2047, output, 0, outLen);
		}

		return new BlitzResult
		{
			Program = output,
			Listing = this._lst.ToString(),
			Errors = this.nErrors,
			Warnings = this.nWarnings,
		};
	}

	/// <summary>
	/// Takes the first resource, in the order the assembly lists them, whose name ends in
	/// rtlib.bin.
	/// </summary>
	internal static byte[] LoadEmbeddedRtlib()
	{
		Assembly asm = typeof(Blitz).Assembly;
		foreach (string name in asm.GetManifestResourceNames())
		{
			if (name.EndsWith("rtlib.bin", StringComparison.Ordinal))
			{
				using Stream s = asm.GetManifestResourceStream(name)!;
				using MemoryStream ms = new();
				s.CopyTo(ms);
				return ms.ToArray();
			}
		}
		throw new BlitzFatalException("embedded rtlib.bin not found");
	}

	private int Compile()
	{
		if (!this.LoadRtlib()) throw new BlitzFatalException("Cannot load rtlib.bin");

		this.Pass = 1;
		// Clears the tables because Pass is already 1.
		this.InitVars();
		this.InitGen();
		this.InitErr();
		this.DataInit();
		this.LinesInit();

		// A line -1 entry at offset 0 marks the start for RUN and for the IF skip distance.
		int start = this.GenGetIndex();
		this.AddLine(-1, start, true);
		this.GenByte(Blitz.OP_CLR);

		// Skips the input's first two bytes.
		this.pSrc = 2;
		this.CompileAllLines();

		// Gives the last line a following entry, the END code.
		this.AddLine(Blitz.MAXLINENUM, this.GenGetIndex(), true);
		this.GenByte(Blitz.OP_END);

		this.ListCR();
		this.DataDump();

		// Array setup starts after the 12 header bytes, or at 0x4000 with bSkip0.
		this.PdataIx = this.PdataStart + 12;
		if (this.bSkip0) this.PdataIx = 0x4000;

		this.ArrayinfoStart = this.PdataIx;
		this.VarGenArrayInit();
		this.Pdata[this.PdataIx] = Blitz.OP_END_HLT;
		this.PdataIx++;

		this.DataStart = this.PdataIx;
		// The DATA section ends with a 0xff byte.
		this.DataGenDataSection();
		this.Pdata[this.PdataIx] = 0xff;
		this.PdataIx++;

		// Addresses were Code offsets; adding PdataIx, where pass-2 code will go, makes them Pdata
		// indices. Pass 2 must emit as many bytes per line as pass 1 did, or jumps would miss.
		this.UpdateLinetable(this.PdataIx);
		this.LinesDump();

		// do pass 2
		this.pSrc = 2;
		// Only code generation resets; the pass-1 tables stay, and their writers are now inactive.
		this.Pass = 2;
		this.InitGen();
		this.ProgStart = this.PdataIx;

		start = this.GenGetIndex();
		// Repeats pass 1's leading OP_CLR so the offsets line up.
		this.GenByte(Blitz.OP_CLR);
		int end = this.GenGetIndex();
		this.curLine = 0;
		this.List("PCODE\n");
		this.List("=================================================================\n");
		this.Listcode(start, end);

		this.CompileAllLinesPass2();

		start = this.GenGetIndex();
		this.GenByte(Blitz.OP_END);
		end = this.GenGetIndex();
		this.curLine = Blitz.MAXLINENUM;
		this.Listcode(start, end);
		this.ListCR();
		this.ListCR();

		// Lands at PdataIx, which equals ProgStart.
		this.CopyCode();

		// output var table
		this.VartabStart = this.PdataIx;
		this.CopyVartab();
		this.VartabEnd = this.PdataIx;
		// This check sits outside the per-line catch, so its error ends the compile.
		if (this.VartabEnd >= 0xa000) this.Error(Blitz.Err.ProgramTooBig);

		// patch header with pointers
		this.PutWordLE(this.PdataStart, (ushort)this.VartabStart);
		this.PutWordLE(this.PdataStart + 2, (ushort)this.VartabEnd);
		this.PutWordLE(this.PdataStart + 4, (ushort)this.VartabEnd);
		this.PutWordLE(this.PdataStart + 6, (ushort)this.ArrayinfoStart);
		this.PutWordLE(this.PdataStart + 8, (ushort)this.DataStart);
		this.PutWordLE(this.PdataStart + 10, (ushort)this.ProgStart);

		this.List("HEADER\n");
		this.List("=================================================================\n");
		for (int i = 0; i < 6; i++)
			this.List("{0} :  {1}\n", Blitz.PtrNames[i], Hex4(this.ReadWordLE(this.PdataStart + i * 2)));
		this.ListCR();
		this.ListCR();

		// With no variables, seven zero bytes, one entry's size, follow the table.
		this.CreateEmptyvar();
		this.VarDump();

		return this.nErrors;
	}

	/// <summary>
	/// An error skips the rest of its line; table entries made before it stay.
	/// </summary>
	private void CompileAllLines()
	{
		while (this.ReadLine())
		{
			try
			{
				this.CompileLine(this.curLine);
			}
			catch (LineException)
			{
				// error already reported, skip line
			}
		}
	}

	/// <summary>
	/// Also lists each line's code bytes.
	/// </summary>
	private void CompileAllLinesPass2()
	{
		while (this.ReadLine())
		{
			int start = this.GenGetIndex();
			try
			{
				this.CompileLine(this.curLine);
			}
			catch (LineException)
			{
				// error already reported, skip line
			}
			int end = this.GenGetIndex();
			this.Listcode(start, end);
		}
	}

	private void PutWordLE(int idx, ushort w)
	{
		this.Pdata[idx] = (byte)(w & 0xff);
		this.Pdata[idx + 1] = (byte)((w >> 8) & 0xff);
	}

	private ushort ReadWordLE(int idx)
	{
		return (ushort)(this.Pdata[idx] | (this.Pdata[idx + 1] << 8));
	}

	private static string Hex4(int v) => v.ToString("X4");
	private void DataInit()
	{
		this.iData = 0;
		this.nDataItems = 0;
	}
	/// <summary>
	/// Pass 1 only, so pass 2 re-parsing DATA adds nothing.
	/// </summary>
	private void DataGen(byte b)
	{
		if (this.Pass == 1)
		{
			this.Data[this.iData] = b;
			this.iData++;
		}
	}
	private void DataPatch(int Addr, byte b)
	{
		if (this.Pass == 1) this.Data[Addr] = b;
	}
	private int DataGetIndex() => this.iData;
	private void DataNewitem()
	{
		if (this.Pass == 1) this.nDataItems++;
	}
	private void DataGenDataSection()
	{
		for (int i = 0; i < this.iData; i++)
		{
			this.Pdata[this.PdataIx] = this.Data[i];
			this.PdataIx++;
		}
	}
	/// <summary>
	/// Walks the length-prefixed items.
	/// </summary>
	private void DataDump()
	{
		this.List("DATA Section {0} items, size = {1}\n", PadDec(this.nDataItems, 4), PadDec(this.iData, 4));

		int n = 0;
		for (int item = 0; item < this.nDataItems; item++)
		{
			int len = this.Data[n];
			n++;
			var sb = new StringBuilder();
			for (int j = 0; j < len; j++)
				sb.Append((char)this.Data[n + j]);
			this.List("{0} {1}\n", PadDec(len, 3), sb.ToString());
			n += len;
		}
		this.ListCR();
	}

	private void InitErr()
	{
		this.nErrors = 0;
		this.nWarnings = 0;
	}
	/// <summary>
	/// Consumes one non-space character.
	/// </summary>
	private void SynChk(byte c)
	{
		if (this.GetChr() != c) this.Error(Blitz.Err.ExpectedChar);
	}

	/// <summary>
	/// Listed in both passes but counted only in pass 2, so an error found twice counts once.
	/// </summary>
	private void Error(int e)
	{
		if (Blitz.Errors.TryGetValue(e, out var msg))
		{
			this.List("{0} error in line {1} pos {2} *******\n", msg, PadDec(this.curLine, 5), PadDec(this.GetBufpos(), 2));
		}
		if (this.Pass == 2) this.nErrors++;
		throw new LineException();
	}

	/// <summary>
	/// Unlike Error, compiling continues.
	/// </summary>
	private void Warn(int w)
	{
		if (Blitz.WarningMsgs.TryGetValue(w, out var msg))
		{
			this.List("Warning : {0} in line {1} pos {2} *******\n", msg, PadDec(this.curLine, 5), PadDec(this.GetBufpos(), 2));
		}
		if (this.Pass == 2) this.nWarnings++;
	}

	/// <summary>
	/// The 33rd push raises FormulaTooComplex.
	/// </summary>
	private void PushTypestack(int type)
	{
		if (this.TypeSP > Blitz.TSMAX) this.Error(Blitz.Err.FormulaTooComplex);

		this.Typestack[this.TypeSP] = type;
		this.TypeSP++;
	}

	private int PopTypestack()
	{
		this.TypeSP--;
		return this.Typestack[this.TypeSP];
	}
	/// <summary>
	/// &gt; = gives OP_GE, &lt; = gives OP_LE, &lt; &gt; gives OP_NE, and a lone &gt; or &lt; gives
	/// OP_GT or OP_LT; = takes no lookahead.
	/// </summary>
	private byte MakeRelop(byte c)
	{
		if (c == Blitz.TOK_EQUAL) return Blitz.OP_EQ;

		byte c2 = this.GetChr();
		if (c == Blitz.TOK_GREATER)
		{
			if (c2 == Blitz.TOK_EQUAL) return Blitz.OP_GE;
			this.UngetChr(); return Blitz.OP_GT;
		}

		if (c2 == Blitz.TOK_EQUAL) return Blitz.OP_LE;
		else if (c2 == Blitz.TOK_GREATER) return Blitz.OP_NE;
		this.UngetChr();
		return Blitz.OP_LT;
	}

	/// <summary>
	/// Uses Expression2 so the enclosing type stack survives; each subscript must be numeric.
	/// </summary>
	private int GenIndices()
	{
		int nDims = 0;

		byte c;
		do
		{
			if (this.Expression2() != Blitz.TYPE_NUM) this.Error(Blitz.Err.TypeMismatch);

			nDims++;
			c = this.GetChr();
		} while (c == ',');
		this.UngetChr();
		return nDims;
	}

	/// <summary>
	/// Argument code precedes the opcode; the result type is pushed for the enclosing expression.
	/// </summary>
	private void DoNumNumfunc(byte pCode)
	{
		// all functions have the form "FUNC(numexpr)"
		this.SynChk((byte)'(');
		if (this.Expression2() != Blitz.TYPE_NUM) this.Error(Blitz.Err.TypeMismatch);
		this.SynChk((byte)')');
		this.GenByte(pCode);
		this.PushTypestack(Blitz.TYPE_NUM);
	}
	private void DoStrNumfunc(byte pCode)
	{
		// all functions have the form "FUNC(strexpr)"
		this.SynChk((byte)'(');
		if (this.Expression2() != Blitz.TYPE_STR) this.Error(Blitz.Err.TypeMismatch);
		this.SynChk((byte)')');
		this.GenByte(pCode);
		this.PushTypestack(Blitz.TYPE_NUM);
	}

	private void DoNumStrfunc(byte pCode)
	{
		// all functions have the form "FUNC(numexpr)"
		this.SynChk((byte)'(');
		if (this.Expression2() != Blitz.TYPE_NUM) this.Error(Blitz.Err.TypeMismatch);
		this.SynChk((byte)')');
		this.GenByte(pCode);
		this.PushTypestack(Blitz.TYPE_STR);
	}

	/// <summary>
	/// The string comes first, then the count, and for OP_MIDSTR a third number.
	/// </summary>
	private void DoStrfunc(byte pCode)
	{
		// left$(),right$(),mid$
		this.SynChk((byte)'(');
		if (this.Expression2() != Blitz.TYPE_STR) this.Error(Blitz.Err.TypeMismatch);
		this.SynChk((byte)',');
		if (this.Expression2() != Blitz.TYPE_NUM) this.Error(Blitz.Err.TypeMismatch);
		if (pCode == Blitz.OP_MIDSTR)
		{
			this.SynChk((byte)',');
			if (this.Expression2() != Blitz.TYPE_NUM) this.Error(Blitz.Err.TypeMismatch);
		}
		this.SynChk((byte)')');

		this.GenByte(pCode);
		this.PushTypestack(Blitz.TYPE_STR);
	}
	/// <summary>
	/// Tries a name first, then a number, then a quoted string, TOK_PI, FN, a function token or
	/// parentheses, pushing the operand's type.
	/// </summary>
	private void Primary()
	{
		byte[] tmp = new byte[5];
		byte[] work = new byte[0x100];

		ushort name = this.ReadVarname(out int type, out bool varIndexed);
		int r = 0, n = 0;
		byte c;
		if (name != 0)
		{
			int ID;
			if (varIndexed)
			{
				// Subscripts are compiled before the array push.
				int nDims = this.GenIndices();
				this.SynChk((byte)')');
				// Dimension mismatches get no warning here.
				ID = this.RefArray(name, nDims, out _);
			}
			else
			{
				if (name == Blitz.TIName)
				{
					this.GenByte(Blitz.OP_PUSHTI);
					this.PushTypestack(Blitz.TYPE_NUM);
					return;
				}
				else if (name == Blitz.STName)
				{
					this.GenByte(Blitz.OP_PUSHST);
					this.PushTypestack(Blitz.TYPE_NUM);
					return;
				}
				else if (name == Blitz.TIStrName)
				{
					this.GenByte(Blitz.OP_PUSHTISTR);
					this.PushTypestack(Blitz.TYPE_STR);
					return;
				}
				ID = this.RefVar(name);
			}

			this.GenPushVar(ID, type, varIndexed);
			// Integer and float variables both count as TYPE_NUM.
			if ((type == Blitz.TYPE_VAR) || (type == Blitz.TYPE_INT))
				this.PushTypestack(Blitz.TYPE_NUM);
			else
				this.PushTypestack(Blitz.TYPE_STR);
		}
		else
		{
			// Result 1 is an integer 0..32767 pushed in its shortest form; result 2 is a five-byte
			// float after OP_BSLDATA.
			int t = this.ReadNum(out int ival, tmp);
			if (t != 0)
			{
				if (t == 1) this.GenPushIntconst(ival);
				else this.GenPushFloatconst(tmp);

				this.PushTypestack(Blitz.TYPE_NUM);
			}
			else
			{
				c = this.GetChr();
				switch (c)
				{
					case Blitz.TOK_PI:
						this.GenByte(Blitz.OP_PUSHPI);
						this.PushTypestack(Blitz.TYPE_NUM);
						break;

					// GetChrAll keeps spaces; without a closing quote the terminator is pushed
					// back.
					case (byte)'\"': //string constant
						n = -1;
						bool bDone = false;
						do
						{
							n++;
							c = this.GetChrAll();
							if ((c == '\"') || (c == 0)) bDone = true;
							else work[2 + n] = c;
						} while (!bDone);

						if (c != '\"') this.UngetChr();

						// Actually, the maximum length is 0xff, because BSTLEN is given by a
						// single byte!
						byte iFirst; // where the short or the long form starts in work
						// Strings under eight characters use PUSHSTR0 plus the length; "HI" gives
						// three bytes from work[1]. Longer ones use PUSHSTRN and a length byte:
						// ten characters give 12 bytes.
						if (n < 8)
						{
							work[1] = (byte)(BL.PUSHSTR0 + n);
							r = n + 1;
							iFirst = 1;
						}
						else
						{
							work[0] = BL.PUSHSTRN;
							work[1] = (byte)n;
							r = n + 2;
							iFirst = 0;
						}

						for (int w = 0; w < r; w++)
						{
							this.GenByte(work[iFirst++]);
						}

						this.PushTypestack(Blitz.TYPE_STR);
						break;

					// In pass 2 an undefined function raises UndefFunc; the ID follows OP_CALL0
					// high byte first.
					case Blitz.TOK_FN:
						name = this.ReadVarname(out type, out varIndexed);
						if (type != Blitz.TYPE_VAR) this.Error(Blitz.Err.FloatExpected);
						if (!varIndexed) this.Error(Blitz.Err.Syntax);
						name = this.VarMakefunc(name);
						int fnID = this.RefFunc(name);
						if (this.Pass == 2 && (fnID == -1)) this.Error(Blitz.Err.UndefFunc);
						type = this.Expression2();
						this.SynChk((byte)')');
						this.GenByte(Blitz.OP_CALL0);
						this.GenWord((ushort)fnID, Blitz.HIFIRST);
						this.PushTypestack(Blitz.TYPE_NUM);
						break;

					case Blitz.TOK_LEN:
					case Blitz.TOK_VAL:
					case Blitz.TOK_ASC:
						// TOK_LEN 0xC3 minus 0x94 gives opcode 47.
						this.DoStrNumfunc((byte)(c - 0x94));
						break;

					case Blitz.TOK_CHR:
					case Blitz.TOK_STR:
						this.DoNumStrfunc((byte)(c - 0x94));
						break;

					case Blitz.TOK_LEFT:
						this.DoStrfunc(Blitz.OP_LEFTSTR);
						break;

					case Blitz.TOK_RIGHT:
						this.DoStrfunc(Blitz.OP_RIGHTSTR);
						break;

					case Blitz.TOK_MID:
						this.DoStrfunc(Blitz.OP_MIDSTR);
						break;

					case (byte)'(': // expression in parentheses
						// Expression2 popped the inner type, so it is pushed again.
						this.PushTypestack(this.Expression2());
						this.SynChk((byte)')');
						break;

					default:
						// Tokens from TOK_SGN up to before TOK_LEN are one-argument numeric
						// functions.
						if ((c >= Blitz.TOK_SGN) && (c < Blitz.TOK_LEN))
							this.DoNumNumfunc((byte)(c - 0x94));
						else
							this.Error(Blitz.Err.Syntax);
						break;
				}
			}
		}
	}
	/// <summary>
	/// Left-associative, so A^B^C is (A^B)^C; the right operand is a Primary, so a sign after ^ is
	/// a syntax error.
	/// </summary>
	private void ExponentExpression()
	{
		this.Primary();
		byte op = this.GetChr();
		while (op == Blitz.TOK_ARROWUP)
		{
			this.Primary();
			int t2 = this.PopTypestack();
			if ((this.PopTypestack() != Blitz.TYPE_NUM) || (t2 != Blitz.TYPE_NUM)) this.Error(Blitz.Err.TypeMismatch);
			this.GenByte(Blitz.OP_EXP);
			this.PushTypestack(Blitz.TYPE_NUM);
			op = this.GetChr();
		}
		this.UngetChr();
	}
	/// <summary>
	/// Signs bind looser than ^: -2^2 compiles 2, 2, OP_EXP, OP_NEG. A plus sign emits nothing.
	/// </summary>
	private void UnaryExpression()
	{
		byte thisop = this.GetChr();

		if ((thisop == Blitz.TOK_MINUS) || (thisop == Blitz.TOK_PLUS))
		{
			this.UnaryExpression();
			if (this.PopTypestack() != Blitz.TYPE_NUM) this.Error(Blitz.Err.TypeMismatch);
			if (thisop == Blitz.TOK_MINUS) this.GenByte(Blitz.OP_NEG);
			this.PushTypestack(Blitz.TYPE_NUM);
		}
		else
		{
			this.UngetChr();
			this.ExponentExpression();
		}
	}
	private void MultExpression()
	{
		this.UnaryExpression();

		byte op = this.GetChr();
		while ((op == Blitz.TOK_MULT) || (op == Blitz.TOK_DIV))
		{
			this.UnaryExpression();
			int t2 = this.PopTypestack();
			if ((this.PopTypestack() != Blitz.TYPE_NUM) || (t2 != Blitz.TYPE_NUM)) this.Error(Blitz.Err.TypeMismatch);
			if (op == Blitz.TOK_MULT) this.GenByte(Blitz.OP_MULT);
			else this.GenByte(Blitz.OP_DIV);
			this.PushTypestack(Blitz.TYPE_NUM);
			op = this.GetChr();
		}
		this.UngetChr();
	}

	/// <summary>
	/// + joins two strings or two numbers and keeps their type; - on strings is a syntax error.
	/// </summary>
	private void AddExpression()
	{
		this.MultExpression();

		byte op = this.GetChr();
		while ((op == Blitz.TOK_MINUS) || (op == Blitz.TOK_PLUS))
		{
			this.MultExpression();
			int t2 = this.PopTypestack();
			int t = this.PopTypestack();
			if (t != t2) this.Error(Blitz.Err.TypeMismatch);

			if ((t == Blitz.TYPE_STR) && (op == Blitz.TOK_MINUS)) this.Error(Blitz.Err.Syntax);

			if (op == Blitz.TOK_PLUS) this.GenByte(Blitz.OP_PLUS);
			else this.GenByte(Blitz.OP_MINUS);
			this.PushTypestack(t);
			op = this.GetChr();
		}

		this.UngetChr();
	}

	/// <summary>
	/// Both sides share a type and the result is numeric; A&lt;B&lt;C compares the result of A&lt;B
	/// with C.
	/// </summary>
	private void RelationalExpression()
	{
		this.AddExpression();

		byte op = this.GetChr();
		while ((op == Blitz.TOK_EQUAL) || (op == Blitz.TOK_GREATER) || (op == Blitz.TOK_LESS))
		{
			byte op2 = this.MakeRelop(op);
			this.AddExpression();
			int t2 = this.PopTypestack();
			int t = this.PopTypestack();
			if (t != t2) this.Error(Blitz.Err.TypeMismatch);

			this.GenByte(op2);
			this.PushTypestack(Blitz.TYPE_NUM);
			op = this.GetChr();
		}
		this.UngetChr();
	}

	/// <summary>
	/// NOT binds looser than comparisons: NOT A=B is NOT (A=B).
	/// </summary>
	private void NotExpression()
	{
		byte op = this.GetChr();
		if (op == Blitz.TOK_NOT)
		{
			this.NotExpression();
			if (this.PopTypestack() != Blitz.TYPE_NUM) this.Error(Blitz.Err.TypeMismatch);
			this.GenByte(Blitz.OP_BNOT);
			this.PushTypestack(Blitz.TYPE_NUM);
		}
		else
		{
			this.UngetChr();
			this.RelationalExpression();
		}
	}

	private void AndExpression()
	{
		this.NotExpression();

		byte op = this.GetChr();
		while (op == Blitz.TOK_AND)
		{
			this.NotExpression();
			int t2 = this.PopTypestack();
			if ((this.PopTypestack() != Blitz.TYPE_NUM) || (t2 != Blitz.TYPE_NUM)) this.Error(Blitz.Err.TypeMismatch);
			this.GenByte(Blitz.OP_BAND);
			this.PushTypestack(Blitz.TYPE_NUM);
			op = this.GetChr();
		}
		this.UngetChr();
	}

	/// <summary>
	/// Precedence from loosest: OR, AND, NOT, comparisons, + -, * /, signs, ^, Primary.
	/// </summary>
	private void OrExpression()
	{
		this.AndExpression();

		byte op = this.GetChr();
		while (op == Blitz.TOK_OR)
		{
			this.AndExpression();
			int t2 = this.PopTypestack();
			if ((this.PopTypestack() != Blitz.TYPE_NUM) || (t2 != Blitz.TYPE_NUM)) this.Error(Blitz.Err.TypeMismatch);
			this.GenByte(Blitz.OP_BOR);
			this.PushTypestack(Blitz.TYPE_NUM);
			op = this.GetChr();
		}
		this.UngetChr();
	}

	private int Expression2()
	{
		this.OrExpression();
		return this.PopTypestack();
	}
	/// <summary>
	/// Statement-level entry; nested parsing uses Expression2 so the stack isn't cleared.
	/// </summary>
	private int Expression()
	{
		this.TypeSP = 0;
		return this.Expression2();
	}

	private void NumExpression()
	{
		if (this.Expression() != Blitz.TYPE_NUM) this.Error(Blitz.Err.TypeMismatch);
	}

	private void StringExpression()
	{
		if (this.Expression() != Blitz.TYPE_STR) this.Error(Blitz.Err.TypeMismatch);
	}
	/// <summary>
	/// Called per pass; pass 2 overwrites pass 1's code from index 0.
	/// </summary>
	private void InitGen()
	{
		this.iCode = 0;
		this.bBufmode = false;
	}

	private void GenByte(byte c)
	{
		if (this.bBufmode)
		{
			this.pWrite![this.iBuff] = c;
			this.iBuff++;
			this.pWrite![0]++;
		}
		else
		{
			this.Code[this.iCode] = c;
			this.iCode++;
		}
	}
	private void GenWord(ushort w, int Order = 0)
	{
		if (Order == 0)
		{
			this.GenByte((byte)(w & 0xff));
			this.GenByte((byte)((w >> 8) & 0xff));
		}
		else
		{
			this.GenByte((byte)((w >> 8) & 0xff));
			this.GenByte((byte)(w & 0xff));
		}
	}

	private int GenGetIndex()
	{
		return this.iCode;
	}
	/// <summary>
	/// Selecting a buffer empties it; null returns to Code and leaves the buffer's bytes for
	/// copying.
	/// </summary>
	private void GenSetbufmode(byte[]? pBuff)
	{
		if (pBuff != null)
		{
			this.pWrite = pBuff;
			this.bBufmode = true;
			this.pWrite[0] = 0;
			this.iBuff = 1;
		}
		else
		{
			this.bBufmode = false;
		}
	}

	/// <summary>
	/// Only pass 2's code is kept, so pass 1 skips patching.
	/// </summary>
	private void GenPatch(int Index, byte newbyte)
	{
		if (this.Pass == 2) this.Code[Index] = newbyte;
	}
	/// <summary>
	/// Shows the line number, the Pdata index in decimal and hex, then the bytes eight per row.
	/// </summary>
	private void Listcode(int start, int end)
	{
		this.List("{0}: ({1}) (${2}) ", PadDec(this.curLine, 5), PadDec(start + this.ProgStart, 5), Hex4(start + this.ProgStart));
		int n = 0;
		for (int i = start; i < end; i++)
		{
			this.List("{0} ", this.Code[i].ToString("X2"));
			n++;
			if (n == 8)
			{
				this.ListCR();
				this.List("                       ");
				n = 0;
			}
		}
		this.ListCR();
	}
	private static string PadDec(int v, int w)
	{
		string s = v.ToString();
		if (s.Length < w) return new string(' ', w - s.Length) + s;
		return s;
	}
	/// <summary>
	/// 0..15 is PUSHCS1|c, 16..31 is PUSHCS2|(c-16), up to 255 is PUSHC and a byte, otherwise
	/// PUSHC2 and the value high byte first: 300 gives PUSHC2 01 2C. No caller passes a negative
	/// value.
	/// </summary>
	private void GenIntconstBuff(int c, byte[] buff, out int n)
	{
		if (c < 16)
		{
			buff[0] = (byte)(BL.PUSHCS1 | (c & 0x0f));
			n = 1;
		}
		else if (c < 32)
		{
			buff[0] = (byte)(BL.PUSHCS2 | (c - 16));
			n = 1;
		}
		else if (c < 256)
		{
			buff[0] = BL.PUSHC;
			buff[1] = (byte)c;
			n = 2;
		}
		else
		{
			buff[0] = BL.PUSHC2;
			buff[1] = (byte)((c >> 8) & 0xff);
			buff[2] = (byte)(c & 0xff);
			n = 3;
		}
	}

	private void GenPushIntconst(int c)
	{
		byte[] buff = new byte[3];

		this.GenIntconstBuff(c, buff, out int n);

		for (int i = 0; i < n; i++)
			this.GenByte(buff[i]);
	}

	/// <summary>
	/// OP_BSLDATA, then the five bytes from MakeCBMFloat.
	/// </summary>
	private void GenPushFloatconst(byte[] pFloat)
	{
		this.GenByte(Blitz.OP_BSLDATA);
		for (int i = 0; i < 5; i++)
			this.GenByte(pFloat[i]);
	}

	/// <summary>
	/// IDs 0..31 store in one byte, up to 255 use an extended opcode with a byte, and higher IDs
	/// the second extended opcode with a word.
	/// </summary>
	private void GenStoVar(int ID)
	{
		if (ID < 32)
			this.GenByte((byte)(BL.STOVARQ + ID));
		else if (ID < 256)
		{
			this.GenByte(Blitz.OP_STOEXTFLOAT);
			this.GenByte((byte)ID);
		}
		else
		{
			this.GenByte(Blitz.OP_STOEXTFLOAT2);
			// The word form is low byte first.
			this.GenWord((ushort)ID);
		}
	}

	private void GenStoArray(int ID)
	{
		if (ID < 256)
		{
			this.GenByte(Blitz.OP_STOEXTARRAY);
			this.GenByte((byte)ID);
		}
		else
		{
			this.GenByte(Blitz.OP_STOEXTARRAY2);
			this.GenWord((ushort)ID);
		}
	}

	/// <summary>
	/// Scalars with IDs below 32 use one byte, PUSHV+ID.
	/// </summary>
	private void GenPushVar(int ID, int type, bool bIndexed)
	{
		if (bIndexed)
		{
			if (ID < 256)
			{
				this.GenByte(Blitz.OP_PUSHARRAY);
				this.GenByte((byte)ID);
			}
			else
			{
				this.GenByte(Blitz.OP_PUSHARRAY2);
				this.GenWord((ushort)ID);
			}
		}
		else
		{
			if (ID < 32)
				this.GenByte((byte)(BL.PUSHV + ID));
			else if (ID < 256)
			{
				this.GenByte(Blitz.OP_PUSHEXTFLOAT);
				this.GenByte((byte)ID);
			}
			else
			{
				this.GenByte(Blitz.OP_PUSHEXTFLOAT2);
				this.GenWord((ushort)ID);
			}
		}
	}

	/// <summary>
	/// Unlike GenPushVar, the one-byte PUSHV+ID form serves only string scalars: a numeric scalar
	/// with ID 5 gets OP_PUSHEXTFLOAT 05, a string one PUSHV+5.
	/// </summary>
	private void GenPushVarAddress(int ID, int type, bool bIndexed)
	{
		if (bIndexed)
		{
			if (ID < 256)
			{
				this.GenByte(Blitz.OP_PUSHARRAY);
				this.GenByte((byte)ID);
			}
			else
			{
				this.GenByte(Blitz.OP_PUSHARRAY2);
				this.GenWord((ushort)ID);
			}
		}
		else
		{
			if ((type == Blitz.TYPE_STR) && (ID < 32))
			{
				this.GenByte((byte)(BL.PUSHV + ID));
			}
			else if (ID < 256)
			{
				this.GenByte(Blitz.OP_PUSHEXTFLOAT);
				this.GenByte((byte)ID);
			}
			else
			{
				this.GenByte(Blitz.OP_PUSHEXTFLOAT2);
				this.GenWord((ushort)ID);
			}
		}
	}

	private void CopyCode()
	{
		for (int i = 0; i < this.iCode; i++)
		{
			this.Pdata[this.PdataIx] = this.Code[i];
			this.PdataIx++;
		}
	}
	private void LinesInit()
	{
		this.nLines = 0;
	}

	/// <summary>
	/// Pass 1 only; pass 2 reads the table after UpdateLinetable has rebased it.
	/// </summary>
	private void AddLine(int lineNum, int Addr, bool bDef = false)
	{
		if (this.Pass == 1)
		{
			this.LineTable[this.nLines].Linenr = lineNum;
			this.LineTable[this.nLines].Address = Addr;
			this.LineTable[this.nLines].bDefined = bDef;
			this.nLines++;
		}
	}

	/// <summary>
	/// 0 means unknown; in pass 2 every stored address is a Pdata index past the header, so it is
	/// never 0.
	/// </summary>
	private int GetLineaddress(int linenum)
	{
		for (int i = 0; i < this.nLines; i++)
		{
			if (this.LineTable[i].Linenr == linenum) return this.LineTable[i].Address;
		}

		// line does'nt exist
		return 0;
	}

	private void UpdateLinetable(int CodeAddress)
	{
		for (int i = 0; i < this.nLines; i++)
			this.LineTable[i].Address += CodeAddress;
	}

	/// <summary>
	/// Relies on source order and the closing MAXLINENUM entry; returns 0 when linenr is absent.
	/// </summary>
	private int FindNextline(int linenr)
	{
		for (int i = 0; i < this.nLines; i++)
		{
			if (this.LineTable[i].Linenr == linenr)
			{
				return this.LineTable[i + 1].Address;
			}
		}
		return 0;
	}

	private void LinesDump()
	{
		this.List("LINETABLE   {0} lines\n", this.nLines);
		this.List("=================================================================\n");
		for (int i = 0; i < this.nLines; i++)
		{
			this.List("{0} : {1} ${2}\n", PadDec(this.LineTable[i].Linenr, 5), PadDec(this.LineTable[i].Address, 5), Hex4(this.LineTable[i].Address));
		}
		this.ListCR();
		this.ListCR();
	}
	/// <summary>
	/// The exponent byte is the binary exponent minus 1022 plus 128, or 0 when the double's
	/// exponent field is 0; four mantissa bytes follow, with the implicit 1 replaced by the sign.
	/// 1.0 gives 81 00 00 00 00 and -1.0 gives 81 80 00 00 00.
	/// </summary>
	internal void MakeCBMFloat(double d, byte[] pCBM)
	{
		byte[] dp = BitConverter.GetBytes(d);

		byte sign = (byte)(dp[7] & 0x80);
		int dex = (dp[7] & 0x7f) << 4;
		dex |= (dp[6] & 0xf0) >> 4;

		if (dex != 0)
		{
			dex -= 1022;
			// Exponents outside -128..127 can't fit the byte.
			if (dex < -128 || dex > 127)
				this.Error(Blitz.Err.Overflow);
			pCBM[0] = (byte)(dex + 128);
		}
		else pCBM[0] = 0;

		// Shifting bytes 6 to 2 left three bits puts the top 31 fraction bits in dp[6]..dp[3],
		// freeing bit 7 of dp[6] for the sign; the next bit, now bit 7 of dp[2], rounds the last
		// byte.
		dp[6] &= 0x0F;
		for (int i = 0; i < 3; i++)
		{
			dp[6] <<= 1;
			if ((dp[5] & 0x80) != 0) dp[6] |= 1;
			dp[5] <<= 1;
			if ((dp[4] & 0x80) != 0) dp[5] |= 1;
			dp[4] <<= 1;
			if ((dp[3] & 0x80) != 0) dp[4] |= 1;
			dp[3] <<= 1;
			if ((dp[2] & 0x80) != 0) dp[3] |= 1;
			dp[2] <<= 1;
		}

		pCBM[1] = (byte)(dp[6] | sign);
		pCBM[2] = dp[5];
		pCBM[3] = dp[4];
		pCBM[4] = (byte)(dp[3] + ((dp[2] & 0x80) != 0 ? 1 : 0));
	}

	private void StoBuff()
	{
		this.rn_buff[this.rn_n] = this.rn_c;
		this.rn_n++;
	}

	private void GetDigs()
	{
		while (IsDigit(this.rn_c))
		{
			this.StoBuff();
			this.rn_c = this.GetChr();
		}
	}

	/// <summary>
	/// Collects digits, an optional '.', more digits and an optional uppercase E part; returns 0,
	/// consuming nothing, unless a digit or '.' starts it. The character past the number is pushed
	/// back.
	/// </summary>
	private int ReadNum(out int pInt, byte[] pFlt)
	{
		pInt = 0;

		this.rn_n = 0;
		// The zero fill terminates the text for Atof.
		while (this.rn_n < 80)
		{
			this.rn_buff[this.rn_n] = 0;
			this.rn_n++;
		}
		this.rn_n = 0;

		double val;
		int ival, ret;
		bool bHadExpSign = false;

		this.rn_c = this.GetChr();
		if (!IsDigit(this.rn_c) && (this.rn_c != '.'))
		{
			this.UngetChr();
			return 0;
		}

		this.GetDigs();
		if (this.rn_c == '.')
		{
			this.StoBuff();
			this.rn_c = this.GetChr();
		}

		this.GetDigs();
		if (this.rn_c == 'E')
		{
			this.StoBuff();
			this.rn_c = this.GetChr();
			// In a tokenized line the exponent's sign is the + or - token.
			if (this.rn_c == Blitz.TOK_MINUS) this.rn_c = (byte)'-';
			else if (this.rn_c == Blitz.TOK_PLUS) this.rn_c = (byte)'+';
			// A repeated exponent sign is rejected.
			if ((this.rn_c == '-') || (this.rn_c == '+'))
			{
				if (bHadExpSign) this.Error(Blitz.Err.NumberFormat);
				bHadExpSign = true;
				this.StoBuff(); this.rn_c = this.GetChr();
			}
			this.GetDigs();
		}

		val = Atof(this.rn_buff, this.rn_n);

		// does this fit in int ?
		ival = (int)val;
		double dval = ival;
		if ((ival > 32767) || (dval != val))
		{
			this.MakeCBMFloat(val, pFlt);
			// A whole number above 32767 still gives its value, for a line number.
			if (dval == val) pInt = ival;
			ret = 2;
		}
		else
		{
			pInt = ival;
			ret = 1;
		}

		this.UngetChr();
		return ret;
	}
	private static double Atof(byte[] buff, int n)
	{
		// Parse the longest numeric prefix in the ASCII buffer
		// (digits, '.', 'E' with optional sign). The buffer is
		// terminated by a zero byte, so we can scan to the first NUL or
		// to n, whichever comes first.
		int i = 0;
		while ((i < n) && (buff[i] != 0)) i++;
		if (i == 0) return 0;

		string s = Encoding.ASCII.GetString(buff, 0, i);
		if (double.TryParse(
				s,
				System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture,
				out double result))
		{
			return result;
		}
		// Fallback: walk back from the right looking for any prefix
		// double.TryParse will accept (handles weird inputs like "1.23E"
		// or "12..34").
		return AtofPrefix(s);
	}

	/// <summary>
	/// Returns 0 if no prefix parses.
	/// </summary>
	private static double AtofPrefix(string s)
	{
		for (int i = s.Length; i > 0; i--)
		{
			if (double.TryParse(
					s.Substring(0, i),
					System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture,
					out double result))
			{
				return result;
			}
		}
		return 0;
	}

	private static bool IsDigit(byte c)
	{
		return (c >= 48) && (c <= 57);
	}
	private static bool IsAlpha(byte c)
	{
		return ((c >= 65) && (c <= 90)) || ((c >= 97) && (c <= 122));
	}
	private static bool IsAlnum(byte c)
	{
		return (IsAlpha(c) || IsDigit(c));
	}

	/// <summary>
	/// Pass 1 only, so the tables survive into pass 2.
	/// </summary>
	private void InitVars()
	{
		if (this.Pass == 1) this.nVars = this.nArrays = this.nForcedInts = 0;
	}

	/// <summary>
	/// Packs the first letter in the low byte and a second letter or digit in the high byte;
	/// further ones are dropped, so COUNT and CO match. '%' sets 0x8080, '$' sets 0x8000, and a
	/// following '(' is consumed. Returns 0, consuming nothing, when no letter leads.
	/// </summary>
	private ushort ReadVarname(out int pType, out bool pIndexed)
	{
		pType = Blitz.TYPE_VAR; pIndexed = false;
		byte c = this.GetChr();
		if (!IsAlpha(c))
		{
			this.UngetChr();
			return 0;
		}

		ushort n = c;
		c = this.GetChr();
		if (IsAlnum(c))
		{
			n |= (ushort)(c << 8);

			do
			{
				c = this.GetChr();
			} while (IsAlnum(c));
		}

		if (c == '%')
		{
			n |= 0x8080;
			pType = Blitz.TYPE_INT;
			c = this.GetChr();
		}
		if (c == '$')
		{
			n |= 0x8000;
			pType = Blitz.TYPE_STR;
			c = this.GetChr();
		}

		pIndexed = false;
		if (c == '(')
			pIndexed = true;
		else
			this.UngetChr();

		// Names recorded by **FI become integers with the bits that '%' sets.
		if ((pType == Blitz.TYPE_VAR) && !pIndexed && this.IsForcedInt(n))
		{
			pType = Blitz.TYPE_INT;
			n |= 0x8080;
		}
		return n;
	}
	/// <summary>
	/// Yields (name &amp; 0x8080) == 0x80, which VarDump and MakeOrgName read as a function: 0x4241
	/// becomes 0x42C1.
	/// </summary>
	private ushort VarMakefunc(ushort name)
	{
		return (ushort)((name & 0x7fff) | 0x80); // set bit #7 of last char
	}
	/// <summary>
	/// Returns the table index, entering the name in pass 1 on first use.
	/// </summary>
	private int RefVar(ushort name)
	{
		if ((name == Blitz.TIName) || (name == Blitz.STName)) this.Error(Blitz.Err.IllegalAssignment);
		int n = this.GetVarindex(name);
		if (n == -1) n = this.EnterVar(name);
		return n;
	}
	/// <summary>
	/// The ID is index * 2 + 7, so the third array gets 11; bDimChanged flags a count differing
	/// from the first use.
	/// </summary>
	private int RefArray(ushort name, int nDims, out bool bDimChanged)
	{
		bDimChanged = false;

		int n = this.GetArrayindex(name);
		if (n == -1)
		{
			n = this.EnterArray(name, nDims, false);
			bDimChanged = false;
		}
		else
			bDimChanged = !(this.ArrayTable[n].nDims == nDims);

		return n * 2 + 7;
	}
	/// <summary>
	/// In pass 1 an unknown function is entered undefined for a later DEF to mark; in pass 2 an
	/// undefined one returns -1.
	/// </summary>
	private int RefFunc(ushort name)
	{
		int n = this.GetVarindex(name);
		if (this.Pass == 2)
		{
			if (this.VarTable[n].bDefined == 0) return -1;
			return n * 7 + 2;
		}

		if (n == -1)
			n = this.EnterVar(name, false);
		return n * 7 + 2;
	}

	/// <summary>
	/// Marks the array dimensioned so VarGenArrayInit skips it; bReDim flags a changed count.
	/// </summary>
	private int DefArray(ushort name, int nDims, out bool bReDim)
	{
		bReDim = false;

		int n = this.GetArrayindex(name);
		if (n == -1)
			n = this.EnterArray(name, nDims, true);
		else
		{
			this.ArrayTable[n].bDefined = true;
			bReDim = !(nDims == this.ArrayTable[n].nDims);
		}

		return n * 2 + 7;
	}
	/// <summary>
	/// Enters the function as defined, or marks an entry left by an earlier FN call.
	/// </summary>
	private int DefFunc(ushort name)
	{
		int n = this.GetVarindex(name);
		if (n == -1) n = this.EnterVar(name);
		else this.VarTable[n].bDefined = 1;
		return n * 7 + 2;
	}

	/// <summary>
	/// Writes straight into Pdata: first a DIM of the ARRAYINFO array sized nArrays - 1 with ID 0,
	/// then, for each array never in a DIM, one OP_PUSHINT10 per dimension and a DIM laid out as in
	/// CompDim.
	/// </summary>
	private void VarGenArrayInit()
	{
		if (this.nArrays == 0) return;

		byte[] buff = new byte[3];

		this.GenIntconstBuff(this.nArrays - 1, buff, out int n);
		for (int i = 0; i < n; i++)
		{
			this.Pdata[this.PdataIx] = buff[i];
			this.PdataIx++;
		}

		this.Pdata[this.PdataIx] = Blitz.OP_DIM;
		this.PdataIx++;

		this.Pdata[this.PdataIx] = 1;
		this.PdataIx++;

		this.Pdata[this.PdataIx] = Blitz.ARRAYINFO_NAME_LO;
		this.PdataIx++;

		this.Pdata[this.PdataIx] = Blitz.ARRAYINFO_NAME_HI;
		this.PdataIx++;

		this.Pdata[this.PdataIx] = 0;
		this.PdataIx++;

		this.Pdata[this.PdataIx] = 0;
		this.PdataIx++;

		for (int i = 0; i < this.nArrays; i++)
		{
			if (!this.ArrayTable[i].bDefined)
			{
				for (int w = 0; w < this.ArrayTable[i].nDims; w++)
				{
					this.Pdata[this.PdataIx] = Blitz.OP_PUSHINT10;
					this.PdataIx++;
				}

				this.Pdata[this.PdataIx] = Blitz.OP_DIM;
				this.PdataIx++;

				this.Pdata[this.PdataIx] = (byte)this.ArrayTable[i].nDims;
				this.PdataIx++;

				this.Pdata[this.PdataIx] = (byte)(this.ArrayTable[i].vName & 0xff);
				this.PdataIx++;

				this.Pdata[this.PdataIx] = (byte)((this.ArrayTable[i].vName >> 8) & 0xff);
				this.PdataIx++;

				// Same ID as RefArray, high byte first.
				int id = (i * 2) + 7;
				this.Pdata[this.PdataIx] = (byte)((id >> 8) & 0xff);
				this.PdataIx++;

				this.Pdata[this.PdataIx] = (byte)(id & 0xff);
				this.PdataIx++;
			}
		}
	}
	private int GetVarindex(ushort name)
	{
		for (int i = 0; i < this.nVars; i++)
		{
			if (name == this.VarTable[i].vName) return i;
		}
		return -1;
	}
	private int GetArrayindex(ushort name)
	{
		for (int i = 0; i < this.nArrays; i++)
		{
			if (name == this.ArrayTable[i].vName) return i;
		}
		return -1;
	}
	/// <summary>
	/// Pass 1 only; in pass 2 it returns the existing index or -1.
	/// </summary>
	private int EnterVar(ushort name, bool bDef = true)
	{
		int n = this.GetVarindex(name);
		if ((this.Pass == 1) && (n == -1))
		{
			this.VarTable[this.nVars].vName = name;
			this.VarTable[this.nVars].bDefined = bDef ? 1 : 0;
			n = this.nVars;
			this.nVars++;
		}
		return n;
	}
	private int EnterArray(ushort name, int nDims, bool bDef = false)
	{
		int n = this.GetArrayindex(name);
		if ((this.Pass == 1) && (n == -1))
		{
			this.ArrayTable[this.nArrays].vName = name;
			this.ArrayTable[this.nArrays].bDefined = bDef;
			this.ArrayTable[this.nArrays].nDims = nDims;
			n = this.nArrays;
			this.nArrays++;
		}

		return n;
	}
	/// <summary>
	/// The 257th name raises ForcedIntOverflow.
	/// </summary>
	private void AddForcedInt(ushort name)
	{
		if (this.Pass == 1)
		{
			if (this.nForcedInts > 0xff) this.Error(Blitz.Err.ForcedIntOverflow);
			this.ForcedInts[this.nForcedInts] = name;
			this.nForcedInts++;
		}
	}
	private bool IsForcedInt(ushort name)
	{
		for (int i = 0; i < this.nForcedInts; i++)
		{
			if (name == this.ForcedInts[i]) return true;
		}

		return false;
	}
	/// <summary>
	/// Seven bytes per variable: the name low byte first, then five zero bytes, hence function IDs
	/// of index * 7 + 2.
	/// </summary>
	private void CopyVartab()
	{
		for (int i = 0; i < this.nVars; i++)
		{
			this.Pdata[this.PdataIx] = (byte)(this.VarTable[i].vName & 0xff);
			this.PdataIx++;

			this.Pdata[this.PdataIx] = (byte)((this.VarTable[i].vName >> 8) & 0xff);
			this.PdataIx++;

			for (int j = 0; j < 5; j++)
				this.Pdata[this.PdataIx++] = 0;
		}
	}
	private void CreateEmptyvar()
	{
		if (this.nVars == 0)
		{
			for (int i = 0; i < 7; i++)
				this.Pdata[this.PdataIx++] = 0;
		}
	}

	/// <summary>
	/// Reverses the packing for the listing: an FN prefix for functions, the characters, then '%',
	/// '$' or a space.
	/// </summary>
	private static void MakeOrgName(ushort name, char[] pBuff)
	{
		ushort t = (ushort)(name & 0x8080);
		name &= 0x7f7f;

		if (t == 0x80)
		{
			pBuff[0] = 'F'; pBuff[1] = 'N';
		}
		else
		{
			pBuff[0] = ' '; pBuff[1] = ' ';
		}

		int n = 3;
		pBuff[2] = (char)(name & 0x7f);
		if (((name >> 8) & 0xff) != 0)
		{
			pBuff[3] = (char)((name >> 8) & 0x7f);
			n = 4;
		}

		if (t == 0) pBuff[n] = ' ';
		if (t == 0x8080) pBuff[n] = '%';
		if (t == 0x8000) pBuff[n] = '$';
		if (t == 0x80) pBuff[n] = ' ';

		pBuff[5] = '\0';
	}
	/// <summary>
	/// Pre-filled spaces cover the slot MakeOrgName leaves unset; reading stops at its terminator
	/// at index 5.
	/// </summary>
	private static string OrgName(ushort name)
	{
		char[] ca = new char[8];
		for (int i = 0; i < 8; i++) ca[i] = ' ';
		MakeOrgName(name, ca);
		var sb = new StringBuilder();
		for (int j = 0; j < 6 && ca[j] != 0; j++) sb.Append(ca[j]);
		return sb.ToString();
	}

	/// <summary>
	/// Functions show their call ID, index * 7 + 2; other variables show their index.
	/// </summary>
	private void VarDump()
	{
		this.List("VARTABLE -- {0} Entries\n", this.nVars);
		this.List("=================================================================\n");
		this.List(" Name    ID   def\n\n");

		for (int i = 0; i < this.nVars; i++)
		{
			ushort name = this.VarTable[i].vName;
			int id = i;
			if ((name & 0x8080) == 0x80)
			{
				id = i * 7 + 2;
			}

			this.List("{0} {1}    {2}\n", Blitz.OrgName(name), PadDec(id, 5), this.VarTable[i].bDefined);
		}
		this.ListCR();
		this.ListCR();

		this.List("ARRAYTABLE -- {0} Entries\n", this.nArrays);
		this.List("=================================================================\n");
		this.List(" Name  Dimd  nDims  ID\n\n");

		for (int i = 0; i < this.nArrays; i++)
			this.List("{0}   {1}      {2} {3}\n", Blitz.OrgName(this.ArrayTable[i].vName), (this.ArrayTable[i].bDefined ? 1 : 0), this.ArrayTable[i].nDims, PadDec((i * 2) + 7, 4));
		this.ListCR();

		this.List("FORCED INTS -- {0} Entries\n", this.nForcedInts);
		this.List("=================================================================\n");
		this.List(" Name\n\n");
		for (int i = 0; i < this.nForcedInts; i++)
		{
			// Type bits are stripped before printing.
			var name = (ushort)(this.ForcedInts[i] & 0x7f7f);
			this.List("{0}\n", Blitz.OrgName(name));
		}
	}
	/// <summary>
	/// Labels for the six header words, in the order they are written.
	/// </summary>
	private static readonly string[] PtrNames = new string[] { "Vartab start  ", "Vartab end    ", "Arraytab start", "Array Info    ", "Data start    ", "Pcode start   " };

	private static readonly Dictionary<int, string> Errors = new()
	{
		{ Blitz.Err.Syntax, "Syntax" }, { Blitz.Err.LineNumTooBig, "Linenum too big" },
		{ Blitz.Err.FloatExpected, "Float name expected" }, { Blitz.Err.ExpectedChar, "Expected" },
		{ Blitz.Err.NumberFormat, "Number format" }, { Blitz.Err.UndefFunc, "Undefined function" },
		{ Blitz.Err.VarExp, "Var expected" }, { Blitz.Err.TypeMismatch, "TYpe mismatch" }, { Blitz.Err.Overflow, "Overflow" },
		{ Blitz.Err.FormulaTooComplex, "Formula too complex" }, { Blitz.Err.IllegalAssignment, "Illegal assignment" },
		{ Blitz.Err.IllegalCommand, "Illegal command" }, { Blitz.Err.UndefdStatement, "Undef'd statement" },
		{ Blitz.Err.ForcedIntOverflow, "FI table overflow" }, { Blitz.Err.UnknownBasicToken, "Unknown BASIC token" },
		{ Blitz.Err.ProgramTooBig, "Program too big" },
	};

	private static readonly Dictionary<int, string> WarningMsgs = new()
	{
		{ Blitz.Warning.ChangedArrayDim, "array dimensions changed " }, { Blitz.Warning.ArrayRedimensioned, "array redimensioned      " },
	};
}
