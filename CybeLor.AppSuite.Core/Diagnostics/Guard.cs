using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace CybeLor.AppSuite.Diagnostics;

/// <summary>
/// Checks of callers.
/// </summary>
public static class Guard
{
	/// <summary>
	/// Throw <see cref="InvalidOperationException"/> unless the method which calls this method was called from an assembly of the application suite.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public static void VerifyInternalCall()
	{
		// Frame 0 is this method, frame 1 the guarded method and frame 2 its caller.
		var assemblyName = new StackTrace().GetFrame(2)?.GetMethod()?.DeclaringType?.Assembly.GetName().Name;
		if (assemblyName is null || !assemblyName.StartsWith("CybeLor.AppSuite."))
			throw new InvalidOperationException("The method can only be called internally.");
	}
}
