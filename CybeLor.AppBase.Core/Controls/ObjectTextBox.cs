using Avalonia;
using Avalonia.Controls;
using System;

namespace CybeLor.Controls;

/// <summary>
/// <see cref="TextBox"/> whose text is converted to an object.
/// </summary>
public abstract class ObjectTextBox : TextBox
{
	/// <summary>
	/// Property of <see cref="IsTextValid"/>.
	/// </summary>
	public static readonly DirectProperty<ObjectTextBox, bool> IsTextValidProperty = AvaloniaProperty.RegisterDirect<ObjectTextBox, bool>(nameof(IsTextValid), it => it.isTextValid);


	// Fields.
	bool isTextValid = true;


	/// <summary>
	/// Check whether the text can be converted to an object or is empty.
	/// </summary>
	public bool IsTextValid => this.isTextValid;


	/// <inheritdoc/>
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == TextProperty)
			this.Validate();
	}


	/// <summary>
	/// Convert the text to an object and keep it.
	/// </summary>
	/// <param name="text">Trimmed text, or empty string.</param>
	/// <returns>True if the text is valid.</returns>
	protected abstract bool OnValidateText(string text);


	/// <inheritdoc/>
	protected override Type StyleKeyOverride => typeof(TextBox);


	/// <summary>
	/// Validate the text now, which updates <see cref="IsTextValid"/> and the object.
	/// </summary>
	/// <returns>True if the text is valid.</returns>
	public bool Validate()
	{
		var isValid = this.OnValidateText(this.Text?.Trim() ?? "");
		this.SetAndRaise(IsTextValidProperty, ref this.isTextValid, isValid);
		return isValid;
	}
}
