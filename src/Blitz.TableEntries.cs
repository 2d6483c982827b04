/*
 * Records for the compiler's array, source-line and variable tables, keyed by packed name or line
 * number.
 */
namespace BlitzSharp;

public sealed partial class Blitz
{
	private struct ARRAY
	{
		public ushort vName;
		public bool bDefined;
		public int nDims;
	}
	private struct LINE
	{
		public int Linenr;
		public int Address;
		public bool bDefined;
	}
	private struct VAR
	{
		public ushort vName;
		public int bDefined;
	}
}
