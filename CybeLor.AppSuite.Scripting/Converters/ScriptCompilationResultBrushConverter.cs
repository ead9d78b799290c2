/*
 * Picks an icon brush for a compilation result. The input may be a CompilationResultType or an
 * ICompilationResult, whose Type is used. The brush is then looked up by key in the current
 * application's resources.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CybeLor.AppSuite.Scripting;
using System;

namespace CybeLor.AppSuite.Converters;

class ScriptCompilationResultBrushConverter : FuncValueConverter<object?, IBrush?>
{
	/// <summary>
	/// Initialize new <see cref="ScriptCompilationResultBrushConverter"/> instance.
	/// </summary>
	public ScriptCompilationResultBrushConverter() : base(value =>
	{
		// get type
		var type = CompilationResultType.Information;
		// Any other input, including null, gives null instead of a brush.
		if (value is CompilationResultType resultType)
			type = resultType;
		else if (value is ICompilationResult compilationResult)
			type = compilationResult.Type;
		else
			return null;

		// get brush
		var brush = type switch
		{
			CompilationResultType.Error => Avalonia.Application.Current!.FindResource("Brush/Icon.Error"),
			CompilationResultType.Warning => Avalonia.Application.Current!.FindResource("Brush/Icon.Warning"),
			CompilationResultType.Information => Avalonia.Application.Current!.FindResource("Brush/Icon.Information"),
			_ => Avalonia.Application.Current!.FindResource("SystemBaseHighColor"),
		};
		// A resource that is not an IBrush becomes null here.
		return brush as IBrush;
	})
	{ }
}
