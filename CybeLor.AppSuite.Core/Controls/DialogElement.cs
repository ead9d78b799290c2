using Avalonia;
using Avalonia.Controls;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Attached properties which tell the role of an element in a dialog, for styles to select.
/// </summary>
public static class DialogElement
{
	/// <summary>
	/// Role of button, such as "Default" or "Normal".
	/// </summary>
	public static readonly AttachedProperty<string?> ButtonRoleProperty = AvaloniaProperty.RegisterAttached<Control, string?>("ButtonRole", typeof(DialogElement));
	/// <summary>
	/// Type of icon, such as "Information".
	/// </summary>
	public static readonly AttachedProperty<string?> IconTypeProperty = AvaloniaProperty.RegisterAttached<Control, string?>("IconType", typeof(DialogElement));
	/// <summary>
	/// Type of separator, such as "Small".
	/// </summary>
	public static readonly AttachedProperty<string?> SeparatorTypeProperty = AvaloniaProperty.RegisterAttached<Control, string?>("SeparatorType", typeof(DialogElement));
	/// <summary>
	/// Role of text, such as "Title" or "Label".
	/// </summary>
	public static readonly AttachedProperty<string?> TextRoleProperty = AvaloniaProperty.RegisterAttached<Control, string?>("TextRole", typeof(DialogElement));


	/// <summary>Get role of button.</summary>
	public static string? GetButtonRole(Control control) => control.GetValue(ButtonRoleProperty);
	/// <summary>Set role of button.</summary>
	public static void SetButtonRole(Control control, string? value) => control.SetValue(ButtonRoleProperty, value);
	/// <summary>Get type of icon.</summary>
	public static string? GetIconType(Control control) => control.GetValue(IconTypeProperty);
	/// <summary>Set type of icon.</summary>
	public static void SetIconType(Control control, string? value) => control.SetValue(IconTypeProperty, value);
	/// <summary>Get type of separator.</summary>
	public static string? GetSeparatorType(Control control) => control.GetValue(SeparatorTypeProperty);
	/// <summary>Set type of separator.</summary>
	public static void SetSeparatorType(Control control, string? value) => control.SetValue(SeparatorTypeProperty, value);
	/// <summary>Get role of text.</summary>
	public static string? GetTextRole(Control control) => control.GetValue(TextRoleProperty);
	/// <summary>Set role of text.</summary>
	public static void SetTextRole(Control control, string? value) => control.SetValue(TextRoleProperty, value);
}
