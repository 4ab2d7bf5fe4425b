using System;
using System.IO;

/// <summary>
/// Wraps an unexpected error that occurs in the compression engine.
/// </summary>
internal class CompressionWrapperException : DecompressionException
{
	/// <summary>
	/// Both exception types derive from IOException. Catch blocks for IOException in the streams
	/// therefore rethrow them unchanged, so engine failures reach callers as IOException and are
	/// never wrapped twice.
	/// </summary>
	private const string DefaultMessage = "An unexpected internal failure occurred in the compression engine.";

	/// <summary>
	/// Creates an instance of the CompressionWrapperException class.
	/// </summary>
	public CompressionWrapperException() : base(DefaultMessage){}

	/// <summary>
	/// Creates an instance of the CompressionWrapperException class.
	/// </summary>
	/// <param name="inner">The inner exception that was caught.</param>
	public CompressionWrapperException(Exception inner)
		: base(DefaultMessage, inner)
		{}

	/// <summary>
	/// Creates an instance of the CompressionWrapperException class.
	/// </summary>
	/// <param name="message">The internal message.</param>
	public CompressionWrapperException(string message)
		: base(message){}

	/// <summary>
	/// Creates an instance of the CompressionWrapperException class.
	/// </summary>
	/// <param name="message">The internal message.</param>
	/// <param name="inner">The inner exception that was caught.</param>
	public CompressionWrapperException(string message, Exception inner) : base(message, inner){}
}

/// <summary>
/// Represents the error that occurs during compression or decompression of data.
/// </summary>
internal class DecompressionException : IOException
{
	/// <summary>
	/// Creates an instance of the DecompressionException class.
	/// </summary>
	public DecompressionException(string message) : base(message){}

	/// <summary>
	/// Creates an instance of the DecompressionException class.
	/// </summary>
	public DecompressionException(string message, Exception inner) : base(message, inner){}

}
