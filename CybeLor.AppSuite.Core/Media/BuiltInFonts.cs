using Avalonia.Media;

namespace CybeLor.AppSuite.Media;

/// <summary>
/// Fonts which application uses.
/// </summary>
public static class BuiltInFonts
{
	/// <summary>
	/// Monospace font, taken from the fonts installed on the machine.
	/// </summary>
	public static FontFamily RobotoMono { get; } = new("DejaVu Sans Mono, Noto Sans Mono, Consolas, Menlo, monospace");
}
