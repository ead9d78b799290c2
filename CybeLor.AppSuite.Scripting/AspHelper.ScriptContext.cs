namespace CybeLor.AppSuite;

static partial class AspHelper
{
	/// <summary>
	/// Begin script context through the 3rd-party native library, loading it first if needed.
	/// </summary>
	/// <returns>True if the context has begun.</returns>
	public static unsafe bool TryBeginScriptContext()
	{
		LoadNativeLibrary();
		// A nonzero result tells success.
		return ((delegate* unmanaged<int>)beginScriptContextFunction)() != 0;
	}


	/// <summary>
	/// End script context through the 3rd-party native library, loading it first if needed.
	/// </summary>
	/// <returns>True if the context has ended.</returns>
	public static unsafe bool TryEndScriptContext()
	{
		LoadNativeLibrary();
		return ((delegate* unmanaged<int>)endScriptContextFunction)() != 0;
	}
}
