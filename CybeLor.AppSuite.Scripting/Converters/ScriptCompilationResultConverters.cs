using Avalonia.Data.Converters;
using Avalonia.Media;
using CybeLor.AppSuite.Scripting;

namespace CybeLor.AppSuite.Converters;

/// <summary>
/// Static converters to convert <see cref="ICompilationResult"/>.
/// </summary>
public static class ScriptCompilationResultConverters
{
	/// <summary>
	/// Convert <see cref="CompilationResultType"/> or <see cref="ICompilationResult"/> to <see cref="IBrush"/>.
	/// </summary>
	public static readonly IValueConverter ToBrush = new ScriptCompilationResultBrushConverter();


	/// <summary>
	/// Convert <see cref="CompilationResultType"/> or <see cref="ICompilationResult"/> to icon <see cref="IImage"/>.
	/// </summary>
	public static readonly IValueConverter ToIcon = new ScriptCompilationResultIconConverter();
}
