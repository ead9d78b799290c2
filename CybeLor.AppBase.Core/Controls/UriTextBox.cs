using Avalonia;
using System;

namespace CybeLor.Controls;

/// <summary>
/// <see cref="ObjectTextBox"/> whose text is an absolute URI.
/// </summary>
public class UriTextBox : ObjectTextBox
{
	/// <summary>
	/// Property of <see cref="Object"/>.
	/// </summary>
	public static readonly DirectProperty<UriTextBox, Uri?> ObjectProperty = AvaloniaProperty.RegisterDirect<UriTextBox, Uri?>(nameof(Object), it => it.obj);


	// Fields.
	Uri? obj;


	/// <summary>
	/// Get URI of the text, or null if the text is empty or invalid.
	/// </summary>
	public Uri? Object => this.obj;


	/// <inheritdoc/>
	protected override bool OnValidateText(string text)
	{
		Uri? uri = null;
		var isValid = text.Length == 0 || this.TryConvertToUri(text, out uri);
		this.SetAndRaise(ObjectProperty, ref this.obj, isValid ? uri : null);
		return isValid;
	}


	/// <summary>
	/// Convert non-empty text to URI.
	/// </summary>
	/// <param name="text">Text.</param>
	/// <param name="uri">URI.</param>
	/// <returns>True if the text was converted.</returns>
	protected virtual bool TryConvertToUri(string text, out Uri? uri) =>
		Uri.TryCreate(text, UriKind.Absolute, out uri);
}
