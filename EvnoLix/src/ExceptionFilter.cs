using System;
using System.Runtime.CompilerServices;

internal class ExceptionFilter
{
	/// <summary>
	/// Checks to see if an exception is considered a "public exception."
	/// </summary>
	/// <param name="exception">The exception to check.</param>
	/// <returns>True if the exception is a public exception, otherwise false.</returns>
	/// <remarks>
	/// A public exception is rethrown as it is instead of being wrapped.
	/// </remarks>
	public static bool IsPublicException(Exception exception)
	{
		// The "is" tests also match subclasses, such as ArgumentNullException. Callers rethrow
		// these unchanged and wrap anything else in CompressionWrapperException.
		return exception is ExecutionEngineException        ||
			exception is System.ComponentModel.LicenseException ||
			exception is OutOfMemoryException                    ||
			exception is System.Security.SecurityException       ||
			exception is System.UnauthorizedAccessException      ||
			exception is System.ArgumentException                ||
			exception is System.Reflection.TargetInvocationException;
	}
}
