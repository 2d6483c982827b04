namespace BlitzSharp;

/// <summary>
/// What Blitz.Run gives back: the compiled image (null when there were errors), the listing and
/// the error and warning counts.
/// </summary>
public sealed class BlitzResult
{
	public byte[]? Program { get; init; }
	public string Listing { get; init; } = "";
	public int Errors { get; init; }
	public int Warnings { get; init; }
}

/// <summary>
/// Thrown by Blitz.Error after the error is listed, to drop the rest of the line.
/// </summary>
internal sealed class LineException : Exception
{
}

/// <summary>
/// Thrown when compilation cannot start at all, such as when the runtime cannot be loaded.
/// </summary>
public sealed class BlitzFatalException : Exception
{
	public BlitzFatalException(string message) : base(message) { }
}
