using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CybeLor.AppSuite.Scripting;

namespace CybeLor.AppSuite.Converters;

/// <summary>
/// Converter from <see cref="CompilationResultType"/> or <see cref="ICompilationResult"/> to icon. Requires Avalonia.Application.Current to be set.
/// </summary>
class ScriptCompilationResultIconConverter : FuncValueConverter<object?, IImage?>
{
	/// <summary>
	/// Initialize new <see cref="ScriptCompilationResultIconConverter"/> instance.
	/// </summary>
	public ScriptCompilationResultIconConverter() : base(value =>
	{
		// get type
		CompilationResultType type;
		if (value is CompilationResultType resultType)
			type = resultType;
		else if (value is ICompilationResult compilationResult)
			type = compilationResult.Type;
		else
			return null;

		// get icon
		return Avalonia.Application.Current!.FindResource($"Image/Icon.{type}") as IImage;
	})
	{ }
}
