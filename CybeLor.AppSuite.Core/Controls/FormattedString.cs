using Avalonia;
using System;
using System.Globalization;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Observable string made of a format string filled with an argument.
/// </summary>
public class FormattedString : AvaloniaObject, IObservable<string?>
{
	/// <summary>
	/// Property of <see cref="Arg1"/>.
	/// </summary>
	public static readonly StyledProperty<object?> Arg1Property = AvaloniaProperty.Register<FormattedString, object?>(nameof(Arg1));
	/// <summary>
	/// Property of <see cref="Format"/>.
	/// </summary>
	public static readonly StyledProperty<string?> FormatProperty = AvaloniaProperty.Register<FormattedString, string?>(nameof(Format));
	/// <summary>
	/// Property of <see cref="String"/>.
	/// </summary>
	public static readonly DirectProperty<FormattedString, string?> StringProperty = AvaloniaProperty.RegisterDirect<FormattedString, string?>(nameof(String), it => it.str);


	// Fields.
	string? str;


	/// <summary>
	/// Get or set the first argument of format.
	/// </summary>
	public object? Arg1
	{
		get => this.GetValue(Arg1Property);
		set => this.SetValue(Arg1Property, value);
	}


	/// <summary>
	/// Get or set format string.
	/// </summary>
	public string? Format
	{
		get => this.GetValue(FormatProperty);
		set => this.SetValue(FormatProperty, value);
	}


	/// <inheritdoc/>
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == Arg1Property || change.Property == FormatProperty)
			this.SetAndRaise(StringProperty, ref this.str, this.Format is string format ? string.Format(CultureInfo.CurrentCulture, format, this.Arg1) : null);
	}


	/// <summary>
	/// Get the formatted string, or null if there is no format.
	/// </summary>
	public string? String => this.str;


	/// <inheritdoc/>
	public IDisposable Subscribe(IObserver<string?> observer) =>
		this.GetObservable(StringProperty).Subscribe(observer);
}
