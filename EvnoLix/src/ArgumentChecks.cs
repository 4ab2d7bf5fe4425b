using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Provides helper methods that throw exceptions.
/// </summary>
internal sealed class ArgumentChecks
{
	/// <summary>
	/// Throws a LicenseException for the specified type and instance.
	/// </summary>
	/// <param name="type">The Type of the licensed object.</param>
	/// <param name="instance">The instance of the object being licensed.</param>
	/// <param name="message">The message to be shown to the user.</param>
	/// <remarks>This method always throws an LicenseException.</remarks>
	public static void ThrowLicenseException(Type type, object instance, string message)
	{
		// These helpers are void, so flow analysis at a call site does not know the call never
		// returns. Code after the call still has to satisfy definite assignment and return rules.
		throw new System.ComponentModel.LicenseException(type, instance, message);
	}
	
	/// <summary>
	/// Throws an <see cref="T:System.ArgumentException"/> with a message, the name of the parameter, and the inner exception.
	/// </summary>
	/// <param name="message">The message to be shown to the user.</param>
	/// <param name="paramName">The name of the parameter that caused the current exception.</param>
	/// <param name="innerExcept">The inner exception for the resulting exception.</param>
	/// <remarks>This method always throws an ArgumentException.</remarks>
	public static void ThrowArgumentException(string message,
	                                        string paramName,
	                                        Exception innerExcept)
	{
		// Always throws. The paramName and innerExcept values are passed through unchanged.
		throw new ArgumentException(message, paramName, innerExcept);                                    
	}                      
	
	/// <summary>
	/// Throws an <see cref="T:System.ArgumentOutOfRangeException"/> with the name of the parameter that is out of
	/// range, the value of the parameter, and the exception message.
	/// </summary>
	/// <param name="paramName">The name of the parameter that caused the current exception.</param>
	/// <param name="value">The value that is out of range.</param>
	/// <param name="message">The message to be shown to the user.</param> 
	/// <remarks>This method always throws an ArgumentOutOfRangeException.</remarks>
	public static void ThrowArgumentOutOfRangeException(string paramName,
	                                                    object value, string message)
	{
		// Always throws. The value is carried in the exception's ActualValue, so callers pass the
		// offending argument itself.
		throw new ArgumentOutOfRangeException(paramName, value, message);
	}
	
	/// <summary>
	/// Prevents instances of the ArgumentChecks class from being created.
	/// </summary>
	private ArgumentChecks(){; }
}
