using Avalonia.Data;
using Avalonia.Data.Converters;
using System;

namespace CybeLor.AppSuite.Xaml;

/// <summary>
/// Markup extension which gives true when both of two boolean bindings give true.
/// </summary>
public class AndBindingsExtension
{
	// Fields.
	readonly IBinding binding1;
	readonly IBinding binding2;


	/// <summary>
	/// Initialize new <see cref="AndBindingsExtension"/> instance.
	/// </summary>
	/// <param name="binding1">First binding.</param>
	/// <param name="binding2">Second binding.</param>
	public AndBindingsExtension(IBinding binding1, IBinding binding2)
	{
		this.binding1 = binding1;
		this.binding2 = binding2;
	}


	/// <summary>
	/// Provide binding of the result.
	/// </summary>
	/// <param name="serviceProvider">Service provider.</param>
	/// <returns>Binding.</returns>
	public IBinding ProvideValue(IServiceProvider serviceProvider) => new MultiBinding
	{
		Bindings = { this.binding1, this.binding2 },
		Converter = BoolConverters.And,
	};
}
