using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;
using System;

namespace CybeLor.AppSuite.Xaml;

/// <summary>
/// Markup extension which provides string resource of application by its key.
/// </summary>
public class StringResourceExtension
{
	/// <summary>
	/// Initialize new <see cref="StringResourceExtension"/> instance.
	/// </summary>
	/// <param name="key">Key of string.</param>
	public StringResourceExtension(string key) => this.Key = key;


	/// <summary>
	/// Get or set key of string.
	/// </summary>
	public string Key { get; set; }


	/// <summary>
	/// Provide binding to the string resource.
	/// </summary>
	/// <param name="serviceProvider">Service provider.</param>
	/// <returns>Binding to the string.</returns>
	public IBinding ProvideValue(IServiceProvider serviceProvider) =>
		new DynamicResourceExtension($"String/{this.Key}").ProvideValue(serviceProvider);
}
