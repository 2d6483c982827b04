namespace BlitzSharp;

using System;
using System.IO;
using BlitzSharp.Decompiler;

internal static class Program
{
	private const string Usage =
		"usage: BlitzSharp [/S] source.prg output.prg   compile (/S: tables and p-code from $4000)\n" +
		"       BlitzSharp /D compiled.prg output.prg    decompile to BASIC V2\n" +
		"       BlitzSharp /Fdis compiled.prg            disassemble the p-code";

	public static int Main(string[] args)
	{
		try
		{
			if (args.Length == 3 && Program.Is(args[0], "/S")) return Program.Compile(args[1], args[2], true);
			if (args.Length == 3 && Program.Is(args[0], "/D"))
			{
				DecompiledProgram d = BlitzDecompiler.Decompile(File.ReadAllBytes(args[1]));
				Console.Write(d.Text);
				File.WriteAllBytes(args[2], d.Prg);
				return 0;
			}
			if (args.Length == 2 && Program.Is(args[0], "/Fdis"))
			{
				Console.Write(BlitzDecompiler.Disassemble(File.ReadAllBytes(args[1])));
				return 0;
			}
			// This check comes after /Fdis, so "/Fdis file" disassembles rather than compiling a
			// file named /Fdis into one named file.
			if (args.Length == 2) return Program.Compile(args[0], args[1], false);
			Console.Error.WriteLine(Program.Usage);
			return 1;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
			or BlitzFatalException or BlitzDecompileException)
		{
			Console.Error.WriteLine("BlitzSharp: " + e.Message);
			return 1;
		}
	}

	/// <summary>
	/// Prints the listing and the counts; the image is written only when there are no errors.
	/// </summary>
	private static int Compile(string source, string output, bool skip0)
	{
		BlitzResult r = new Blitz(File.ReadAllBytes(source), skip0).Run();
		Console.Write(r.Listing);
		Console.WriteLine("{0} errors, {1} warnings", r.Errors, r.Warnings);
		if (r.Errors > 0) return 1;
		// The ! relies on Run giving an image whenever Errors is 0.
		File.WriteAllBytes(output, r.Program!);
		return 0;
	}

	private static bool Is(string arg, string option) => string.Equals(arg, option, StringComparison.OrdinalIgnoreCase);
}
